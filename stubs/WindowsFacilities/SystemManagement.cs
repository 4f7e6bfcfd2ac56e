// Stand-in for the System.Management package (WMI), which works on Windows only: the members that
// HealthMonitor.Shared's PerformanceService calls. Get() parses WQL of the form
// SELECT cols FROM Class [WHERE Property = 'value'] and takes the rows from MachineClasses, which
// reads them from this machine.
using System.Collections;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementScope
{
    public ManagementScope(string path) => Path = path;

    internal string Path { get; }
}

public class ObjectQuery
{
    public ObjectQuery(string query) => QueryString = query;

    public string QueryString { get; set; }
}

public class ManagementObjectSearcher
{
    private static readonly Regex Wql = new(
        @"^\s*SELECT\s+(?<cols>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<key>\w+)\s*=\s*'(?<value>(\\.|[^\\'])*)')?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    public ManagementObjectSearcher(string query) => Query = new ObjectQuery(query);

    public ManagementScope Scope { get; set; } = new(@"\\.\root\cimv2");

    public ObjectQuery Query { get; set; }

    public ManagementObjectCollection Get()
    {
        var match = Wql.Match(Query.QueryString);
        // Throws ArgumentException here, whereas WMI reports an invalid query as a
        // ManagementException.
        if (!match.Success)
            throw new ArgumentException("Invalid query: " + Query.QueryString);
        var path = Scope.Path.ToLowerInvariant();
        var rows = MachineClasses.Rows(path[path.IndexOf("root")..], match.Groups["class"].Value);
        if (match.Groups["key"].Success)
        {
            var value = Regex.Replace(match.Groups["value"].Value, @"\\(.)", "$1");
            rows = rows.Where(r => string.Equals(r.GetValueOrDefault(match.Groups["key"].Value)?.ToString(), value, StringComparison.OrdinalIgnoreCase));
        }
        var cols = match.Groups["cols"].Value.Split(',', StringSplitOptions.TrimEntries);
        if (cols is not ["*"])
            rows = rows.Select(r => cols.ToDictionary(c => c, c => r.GetValueOrDefault(c), StringComparer.OrdinalIgnoreCase));
        return new ManagementObjectCollection(rows.Select(r => (ManagementBaseObject)new ManagementObject(r)).ToList());
    }
}

/// <summary>
/// The library's collection is a non-generic ICollection that is also IDisposable; this one is a
/// generic IEnumerable with no Count or Dispose.
/// </summary>
public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>
{
    private readonly List<ManagementBaseObject> _rows;

    internal ManagementObjectCollection(List<ManagementBaseObject> rows) => _rows = rows;

    public IEnumerator<ManagementBaseObject> GetEnumerator() => _rows.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class ManagementBaseObject
{
    internal ManagementBaseObject(Dictionary<string, object> values) => Properties = new PropertyDataCollection(values);

    public PropertyDataCollection Properties { get; }

    public object this[string propertyName] => Properties[propertyName].Value;

    public object GetPropertyValue(string propertyName) => this[propertyName];
}

public class ManagementObject : ManagementBaseObject
{
    internal ManagementObject(Dictionary<string, object> values) : base(values) { }
}

public class PropertyDataCollection : IEnumerable<PropertyData>
{
    private readonly Dictionary<string, object> _values;

    internal PropertyDataCollection(Dictionary<string, object> values) => _values = values;

    // Like WMI, a property the class does not have is an error ("Not found").
    public PropertyData this[string propertyName] => new(propertyName, _values[propertyName]);

    public IEnumerator<PropertyData> GetEnumerator() => _values.Select(v => new PropertyData(v.Key, v.Value)).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class PropertyData
{
    internal PropertyData(string name, object value) => (Name, Value) = (name, value);

    public string Name { get; }

    public object Value { get; }
}
