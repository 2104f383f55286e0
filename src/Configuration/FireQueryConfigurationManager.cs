/*
 * Prepares assembly loading once per process and caches database schema lookups in ASP.NET
 * application state. The static constructor loads the non-interop DLLs from an x64 or x86 folder
 * beside this assembly and hooks AssemblyResolve. GetTables, GetColumns and GetDateColumns each
 * read a cached array under a key built from the connection and table names. On a miss they ask
 * FireQueryDb and store any non-null result. The matching Reset methods clear that entry so the
 * next Get call queries again. All of them read HttpContext.Current, which is null outside a
 * request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Talbenor.Web.UI.FireServiceQueryTool.BusinessObjects;
using Talbenor.Web.UI.FireServiceQueryTool.DatabaseFunctions;

namespace Talbenor.Web.UI.FireServiceQueryTool.Configuration
{
    public class FireQueryConfigurationManager
    {
        /// <summary>
        /// Guards table loads; GetColumns and GetDateColumns share the other lock, so their loads
        /// run one at a time.
        /// </summary>
        private static Object m_getTablesLock = new Object();
        private static Object m_getColumnsLock = new Object();

        /// <summary>
        /// Runs once before first use of any static member; an exception thrown here leaves the
        /// type unusable in this AppDomain, surfacing as TypeInitializationException.
        /// </summary>
        static FireQueryConfigurationManager()
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            string strDLLPath = executingAssembly.CodeBase;
            UriBuilder uri = new UriBuilder(strDLLPath);
            // CodeBase is a file URI and UriBuilder.Path keeps escapes such as %20, so unescaping
            // turns them back into spaces before the directory is taken.
            string strPath = Uri.UnescapeDataString(uri.Path);
            string strPagePath = Path.GetDirectoryName(strPath);

            if (!String.IsNullOrEmpty(strPagePath))
            {
                string strPlatformSpecificPath = null;
                // Pointer size gives the bitness: 8 bytes means a 64-bit process and the x64
                // subfolder, otherwise x86.
                if (is64BitProcess() == true)
                {
                    strPlatformSpecificPath = Path.Combine(strPagePath, "x64");
                }
                else
                {
                    strPlatformSpecificPath = Path.Combine(strPagePath, "x86");
                }

                if (Directory.Exists(strPlatformSpecificPath))
                {
                    string[] assemblyFileNames;
                    assemblyFileNames = Directory.GetFiles(strPlatformSpecificPath, "*.dll");
                    // The handler is added only when the platform folder exists, and before the
                    // loads below, so it is in place for any resolution they trigger.
                    AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                    if ((assemblyFileNames != null) && (assemblyFileNames.Length > 0))
                    {
                        for (int i = 0; i < assemblyFileNames.Length; ++i)
                        {
                            try
                            {
                                // The upper-case compare skips a name containing interop in any
                                // casing, e.g. Interop.Foo.dll.
                                if (assemblyFileNames[i].ToUpper().Contains("INTEROP") == false)
                                    Assembly.LoadFrom(assemblyFileNames[i]);
                            }
                            catch (Exception eException)
                            {
                                Talbenor.Util.ErrorReporter.WriteError(String.Format("FireQueryConfigurationManager constructor - Failed to load {0}", assemblyFileNames[i]),
                                    eException, Talbenor.Web.UI.Common.Util.Utilities.GetErrorLogFolder());
                                // Logs and rethrows wrapped, so one failing DLL stops the
                                // constructor and later files are not tried.
                                throw new Exception(String.Format("Failed to load {0}", assemblyFileNames[i]), eException);
                            }
                        }
                    }
                }
            }
        }

        static bool is64BitProcess()
        {
            return IntPtr.Size == 8;
        }

       
        /// <summary>
        /// Returns an already loaded assembly whose full name matches exactly, or this assembly when
        /// its own name is asked for; otherwise null, so the runtime goes on looking.
        /// </summary>
        static Assembly CurrentDomain_AssemblyResolve(Object sender, ResolveEventArgs args)
        {
            Assembly single = null;
            AssemblyName assemblyName = null;
            try
            {
                assemblyName = new AssemblyName(args.Name);
                string name = assemblyName.FullName.Split(new char[] { ',' })[0];
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                List<Assembly> assemblyList = new List<Assembly>(assemblies);
                // Matches the full display name exactly, so a loaded assembly with another version
                // or key is not returned.
                single = assemblyList.Find((Assembly ass) => ass.FullName == assemblyName.FullName);
                if (single == null && name == Assembly.GetExecutingAssembly().GetName().Name)
                {
                    single = Assembly.GetExecutingAssembly();
                }
            }
            catch (Exception exception)
            {
                single = null;
                Talbenor.Util.ErrorReporter.WriteError(String.Format("CurrentDomain_AssemblyResolve failed to resolve {0} ", args.Name), exception, Talbenor.Web.UI.Common.Util.Utilities.GetErrorLogFolder());
                throw new Exception(String.Format("failed to resolve {0} ", args.Name), exception);
            }
            return single;
        }

        public static QueryColumn[] GetTables(string connectionName)
	    {
		    // A missing key and a cleared key both read as null, so both lead to a database query.
		    QueryColumn[] tables = (QueryColumn[])System.Web.HttpContext.Current.Application[connectionName + "_tables"];

		    if (tables == null)
		    {
			    lock (m_getTablesLock)
			    {
                    FireQueryDb DB = new FireQueryDb();
                    tables = DB.GetAvailableTables(connectionName);
				    // A null result is not stored, so a lookup that returns nothing is repeated on
				    // every call.
				    if (tables != null) System.Web.HttpContext.Current.Application[connectionName + "_tables"]	= tables;
			    }
		    }
		    return tables;
	    }

        public static void ResetTables(string connectionName)
	    {
		    // Stores null rather than removing the key, which still makes the next GetTables call
		    // reload.
		    System.Web.HttpContext.Current.Application[connectionName + "_tables"] = null;
	    }

	    public static QueryColumn[] GetColumns(string connectionName, string table)
	    {
		    // Key example: connection Main and table Incidents give Main_Incidents_columns.
		    QueryColumn[] columns = (QueryColumn[])System.Web.HttpContext.Current.Application[connectionName + "_" + table + "_columns"];

		    if (columns == null)
		    {
			    lock (m_getColumnsLock)
			    {
                    FireQueryDb DB = new FireQueryDb();
                    columns = DB.GetAvailableColumns(connectionName, table);
				    if (columns != null) System.Web.HttpContext.Current.Application[connectionName + "_" + table + "_columns"] = columns;
			    }
		    }
		    return columns;
	    }

        public static void ResetColumns(string connectionName, string table)
	    {
		    System.Web.HttpContext.Current.Application[connectionName + "_" + table + "_columns"] = null;
	    }

        public static string[] GetDateColumns(string connectionName, string table)
        {
            string[] columns = (string[])System.Web.HttpContext.Current.Application[connectionName + "_" + table + "_datecolumns"];

            if (columns == null)
            {
                // Shares the column lock with GetColumns, so a date-column load waits for any
                // column load in progress.
                lock (m_getColumnsLock)
                {
                    FireQueryDb DB = new FireQueryDb();
                    // The type names cover SQL Server date types such as smalldatetime and
                    // datetime2 and PostgreSQL ones such as timestamp with time zone.
                    columns = DB.GetColumns(connectionName, table, new string[] { "smalldatetime", "datetime", "datetime2", "date", "timestamp", "timestamp without time zone", "timestamp with time zone" }, new string[] { }, false);
                    // The _datecolumns suffix keeps this cache apart from the GetColumns entry for
                    // the same table.
                    if (columns != null) System.Web.HttpContext.Current.Application[connectionName + "_" + table + "_datecolumns"] = columns;
                }
            }
            return columns;
        }

        public static void ResetDateColumns(string connectionName, string table)
        {
            System.Web.HttpContext.Current.Application[connectionName + "_" + table + "_datecolumns"] = null;
        }
    }
}
