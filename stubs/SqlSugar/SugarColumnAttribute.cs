// Stand-in for the SqlSugar ORM package (not served here): the column attribute the entities carry.
namespace SqlSugar;

[AttributeUsage(AttributeTargets.Property)]
public class SugarColumnAttribute : Attribute
{
    public bool IsPrimaryKey { get; set; }
    public bool IsIdentity { get; set; }
    public bool IsIgnore { get; set; }
    public bool IsJson { get; set; }
}
