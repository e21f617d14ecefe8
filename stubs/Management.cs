// Stand-in for System.Management (WMI), compiled in off Windows (Mono's searcher throws
// NotImplementedException there). It answers queries on the class Win32_Printer only: one object
// per CUPS printer, read with libcups, whose DriverName is the printer's printer-make-and-model.
namespace System.Management
{
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    public class ObjectQuery
    {
        public ObjectQuery(string query_string)
        {
            QueryString = query_string;
        }

        public string QueryString { get; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string query_string) : base(query_string)
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public ManagementObject(string driver_name)
        {
            _properties["DriverName"] = driver_name;
        }

        /// <summary>
        /// An unknown property name throws KeyNotFoundException here, whereas WMI throws
        /// ManagementException; DriverName is the only property each object has.
        /// </summary>
        public object GetPropertyValue(string property_name)
        {
            return _properties[property_name];
        }
    }

    // Get frees what libcups allocated, so Dispose has nothing left to release here.
    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ObjectQuery query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            // Any query that does not end with FROM Win32_Printer is refused, including one with a
            // WHERE clause, whereas WMI answers WQL on any class.
            if (!_query.QueryString.Trim().EndsWith("FROM win32_Printer", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Only Win32_Printer is served here: " + _query.QueryString);
            }

            var collection = new ManagementObjectCollection();
            var count = cupsGetDests(out var dests);
            var size = Marshal.SizeOf(typeof(cups_dest_t));

            for (var i = 0; i < count; i++)
            {
                var dest = (cups_dest_t)Marshal.PtrToStructure(dests + i * size, typeof(cups_dest_t));
                var driver_name = Marshal.PtrToStringAnsi(cupsGetOption("printer-make-and-model", dest.num_options, dest.options));
                collection.Add(new ManagementObject(driver_name));
            }

            cupsFreeDests(count, dests);
            return collection;
        }

        public void Dispose()
        {
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct cups_dest_t
        {
            public IntPtr name;
            public IntPtr instance;
            public int is_default;
            public int num_options;
            public IntPtr options;
        }

        [DllImport("libcups.so.2")]
        private static extern int cupsGetDests(out IntPtr dests);

        [DllImport("libcups.so.2")]
        private static extern IntPtr cupsGetOption(string name, int num_options, IntPtr options);

        [DllImport("libcups.so.2")]
        private static extern void cupsFreeDests(int num_dests, IntPtr dests);
    }
}
