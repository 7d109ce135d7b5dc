/*
 * Lists the environment-variable tokens used as ClientVariables keys; a '|' separates alternative
 * spellings of the same token.
 */
using System;

namespace ZalleTor.App.CoreAPI.Variables
{
    public static class ClientVariablesEnum
    {
        #region Constants

        public static readonly String[] Values = new String[] { "%appdata%", "%userprofile%", "%temp%|%tmp%", "%username%" };

        #endregion
    }
}
