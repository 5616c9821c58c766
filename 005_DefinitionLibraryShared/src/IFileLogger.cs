/*
 * Three async overloads take a message, an exception, or both, then params key-value objects, and
 * each returns Task<bool>.
 */
using System;
using System.Threading.Tasks;

namespace DefinitionLibrary.Shared {
  /* Log to a file */
  public interface IFileLogger
  {
    Task<bool> Log(string line, params object[] keyValues);
    Task<bool> Log(string line, Exception ex, params object[] keyValues);
    Task<bool> Log(Exception ex, params object[] keyValues);
  }
}
