/*
 * Plain stand-in for the Octokit.GraphQL package (not served by any registry here). It holds only
 * what the GitHub part uses: a Connection built from a product header and a token.
 */
namespace Octokit.GraphQL
{
    public class ProductHeaderValue
    {
        public ProductHeaderValue(string name) { Name = name; }
        public string Name { get; }
    }

    public class Connection
    {
        public Connection(ProductHeaderValue productInformation, string token)
        {
            ProductInformation = productInformation;
            Token = token;
        }
        public ProductHeaderValue ProductInformation { get; }
        public string Token { get; }
    }
}
