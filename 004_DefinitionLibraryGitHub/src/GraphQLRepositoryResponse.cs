/*
 * Data contracts for a GraphQL reply shaped data.repository.root.entries, which lists the
 * top-level entries of a repository tree. Each entry has a name and type and may carry an object
 * whose folderEntries list its children as RepositoryContent, so only two levels are described.
 */
using DefinitionLibrary.Shared;
using Octokit;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Runtime.Serialization;
using Repository = Octokit.Repository;

namespace DefinitionLibrary.GitHub
{
    [DataContract]
    class GraphQlRepoResponse
    {
        [DataMember(Name = "data")]
        public RepositoryResponse Data { get; set; }
    }

    [DataContract]
    class RepositoryResponse
    {
        [DataMember(Name = "repository")]
        public RepositoryForGetAllFiles Repository { get; set; }
    }

    [DataContract]
    class RepositoryForGetAllFiles
    {
        [DataMember(Name = "root")]
        public Tree Root { get; set; }
    }

    [DataContract]
    class Tree
    {
        [DataMember(Name = "entries")]
        public List<TreeEntry> Entries { get; set; } 
    }

    [DataContract]
    class TreeEntry
    {
        [DataMember(Name = "name")]
        public string Name { get; set; } 

        [DataMember(Name = "type")]
        public string Type { get; set; }

        /// <summary>
        /// Optional, so an entry whose reply has no object keeps Object null.
        /// </summary>
        [DataMember(Name = "object", IsRequired = false)]
        public TreeObject Object { get; set; }
    }

    [DataContract]
    class TreeObject
    {
        /// <summary>
        /// Children reuse RepositoryContent, so each yields only a name and a type.
        /// </summary>
        [DataMember(Name = "folderEntries")]
        public List<RepositoryContent> FolderEntries { get; set; } 
    }
}
