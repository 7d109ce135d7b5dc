/*
 * Parameterless exception type with no members beyond the base Exception.
 */
using System;

namespace ZalleTor.App.Core.Packages.Installations
{
    class AllreadyInstalledException : Exception
    {
        public AllreadyInstalledException()
        {}
    }
}
