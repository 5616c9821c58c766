/*
 * Describes a user by login, email, display name and optional write access. A user's identity is
 * the login, compared case-insensitively.
 */
using System;

namespace DefinitionLibrary.Shared {
  public class UserInfo
  {
    #region fields
    public string Login;
    public string Email;
    private string name;
    public string Name
    {
      // Name falls back to Login when it is unset or empty.
      get => string.IsNullOrEmpty(name) ? Login : name;
      set => name = value;
    }
    public bool? WriteAccess;
    #endregion

    public override bool Equals(object obj)
    {
      if (!(obj is UserInfo))
        return false;
      return (String.Equals(Login, ((UserInfo)obj).Login, StringComparison.OrdinalIgnoreCase));
    }

    public override int GetHashCode()
    {
      // Uses the same case-insensitive comparison as Equals, so "Ann" and "ann" hash alike; a null
      // login hashes to 0.
      return (Login == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Login));
    }
  }
}
