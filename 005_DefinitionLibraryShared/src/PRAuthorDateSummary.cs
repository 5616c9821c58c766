/*
 * Pairs a slug with a UTC date and a login-to-name map of authors.
 */
using System;
using System.Collections.Generic;

namespace DefinitionLibrary.Shared;

public class PRAuthorDateSummary
{
    public PRAuthorDateSummary(string slug, DateTime dateUtc, Dictionary<string, string> authorNamesByLogin)
    {
        Slug = slug;
        Date = dateUtc;
        // The dictionary is stored as given, not copied.
        AuthorNamesByLogin = authorNamesByLogin;
    }

    public string Slug { get; set; }
    public DateTime Date { get; set; }
    public Dictionary<string, string> AuthorNamesByLogin { get; set; }
}
