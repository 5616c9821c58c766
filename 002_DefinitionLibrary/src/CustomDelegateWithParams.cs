/*
 * Declares a delegate type that takes another delegate plus any arguments for it.
 */
using System;

namespace DefinitionLibrary
{
    public delegate void CustomDelegateWithParams(Delegate method, params object[] args);
}
