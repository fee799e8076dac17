// Replacement of the maker's framework (ZenmeVio), written for this project: the exceptions whose message is meant for the user.
using System;

namespace ZenmeVio
{
    /// <summary>An error whose message is shown to the user as it is.</summary>
    public class CU_Exception : Exception
    {
        public CU_Exception(string message) : base(message) { }
    }

    /// <summary>A conflict with another user's change (multi-user): the data changed meanwhile.</summary>
    public class MUI_Exception : Exception
    {
        public MUI_Exception(string message) : base(message) { }
    }
}
