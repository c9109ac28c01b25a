/*
 * Holds fixed app-wide names and builds a Major.Minor.Build version string from the assembly that
 * contains the App type.
 */
using System;
using System.Reflection;

namespace DalraBex.Mobile.Common
{
    public static class Globals
    {
        public const string AppName = "DalraBex Mobile";  
        public const string DbName = "DalraBexDB.db3";
        public const string SignatureDirectory = "signatures";
        public static string Version   
        {   
            get   
            {   
                var assemblyName = new AssemblyName(typeof(App).GetTypeInfo().Assembly.FullName);   
                return $"{assemblyName.Version.Major}.{assemblyName.Version.Minor}.{assemblyName.Version.Build}";   
            }   
        }
    }
}
