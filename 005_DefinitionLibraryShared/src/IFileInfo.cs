/*
 * Pairs a relative path with a last-modified timestamp in UTC.
 */
using System;

namespace DefinitionLibrary.Shared {
  public interface IFileInfo
  {
    string RelativePath { get; }
    DateTime LastModifiedDateUtc { get; }
  }
}
