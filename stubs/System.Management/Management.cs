/*
 * Small working replacement for WMI (System.Management), which Mono doesn't implement and which is
 * a Windows service that can't be had here. It holds only what ProcessInfo calls and answers its two
 * queries from the live system: "select ... from Win32_Process where ProcessId=N" gives one object
 * while process N runs, its Description the file name of the process's executable, as WMI gives it
 * on Windows; "select ... from Win32_Service where ProcessId=N" gives none, as there is no Windows
 * service manager to host services.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;

namespace System.Management
{
    /// <summary>
    /// The namespace that queries run against; only the local machine is served.
    /// </summary>
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            _query = query;
        }

        public string QueryString
        {
            get { return _query; }
        }

        private string _query;
    }

    /// <summary>
    /// One result of a query: its properties by name.
    /// </summary>
    public class ManagementObject
    {
        internal ManagementObject(Hashtable properties)
        {
            _properties = properties;
        }

        public object this[string propertyName]
        {
            get { return _properties[propertyName]; }
        }

        private Hashtable _properties;
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        internal ManagementObjectCollection(ArrayList objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        /// <summary>
        /// Lets go of the results; the collection is empty afterwards.
        /// </summary>
        public void Dispose()
        {
            _objects.Clear();
        }

        private ArrayList _objects;
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _query = query;
        }

        /// <summary>
        /// Runs the query: the class follows "from", the process ID follows "ProcessId=".
        /// </summary>
        public ManagementObjectCollection Get()
        {
            string query = _query.QueryString;
            string[] words = query.Split(' ');
            string className = words[Array.IndexOf(words, "from") + 1];
            int processId = int.Parse(query.Substring(query.IndexOf("ProcessId=") + "ProcessId=".Length));

            ArrayList objects = new ArrayList();
            if ("Win32_Process" == className)
            {
                try
                {
                    Process process = Process.GetProcessById(processId);
                    string description;
                    try
                    {
                        description = Path.GetFileName(process.MainModule.FileName);
                    }
                    catch
                    {
                        // no readable executable, as for a kernel thread
                        description = process.ProcessName;
                    }
                    Hashtable properties = new Hashtable();
                    properties["Description"] = description;
                    objects.Add(new ManagementObject(properties));
                }
                catch
                {
                    // process N isn't running (any more)
                }
            }
            return new ManagementObjectCollection(objects);
        }

        /// <summary>
        /// Holds nothing between queries, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        private ObjectQuery _query;
    }
}
