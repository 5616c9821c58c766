/*
 * Nested data contracts that mirror a GraphQL response body, read as data.repository once
 * deserialized.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;

namespace DefinitionLibrary.GitHub
{
	[DataContract]
	internal class ResponseData
	{
		[DataMember]
		public RepositoryData repository { get; set; }
	}

	[DataContract]
	internal class GraphQlResponse
	{
		/// <summary>
		/// The lowercase property name is the serialized key, because DataMember sets no Name.
		/// </summary>
		[DataMember]
		public ResponseData data { get; set; }
	}
}
