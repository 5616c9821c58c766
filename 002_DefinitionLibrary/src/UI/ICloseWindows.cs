/*
 * Declares an internal contract exposing a settable Close action.
 */
using System;

namespace DefinitionLibrary.UI
{
    internal interface ICloseWindows
    {
        Action Close { get; set; }
    }
}
