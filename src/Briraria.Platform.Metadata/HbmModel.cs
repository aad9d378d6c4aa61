using System.Text;
using System.Xml.Serialization;

namespace Briraria.Platform.Metadata;

/// <summary>
/// Mapping model stored as the "HbmModel" model annotation.
/// </summary>
public class HbmModel
{
    [XmlElement("hibernate-mapping")]
    public HbmMapping[] hibernatemapping { get; set; } = [];
}

/// <summary>One mapping document.</summary>
public class HbmMapping
{
    [XmlElement("database-object")]
    public HbmDatabaseObject[] DatabaseObjects { get; set; } = [];
}

/// <summary>A database object (view, procedure …) with its create and drop text.</summary>
public class HbmDatabaseObject
{
    [XmlAttribute]
    public string name { get; set; }

    [XmlElement("create", typeof(HbmCreate))]
    [XmlElement("drop", typeof(HbmDrop))]
    [XmlElement("dialect-scope", typeof(HbmDialectScope))]
    [XmlElement("dependency", typeof(HbmDependency))]
    public object[] Items { get; set; } = [];

    public string FindCreateText() => Items.OfType<HbmCreate>().FirstOrDefault()?.Text;

    public string FindDropText() => Items.OfType<HbmDrop>().FirstOrDefault()?.Text;
}

/// <summary>Create text of a database object.</summary>
public class HbmCreate
{
    [XmlText]
    public string Text { get; set; }
}

/// <summary>Drop text of a database object.</summary>
public class HbmDrop
{
    [XmlText]
    public string Text { get; set; }
}

/// <summary>Provider a database object is meant for.</summary>
public class HbmDialectScope
{
    [XmlAttribute]
    public HbmProviderType type { get; set; }
}

/// <summary>Another database object this one depends on.</summary>
public class HbmDependency
{
    [XmlAttribute]
    public string name { get; set; }
}

/// <summary>Reads mapping models from their stored form (base64 of UTF-8 XML).</summary>
public static class HbmConverter
{
    public static T FromBase64String<T>(string value)
    {
        using var reader = new StringReader(Encoding.UTF8.GetString(Convert.FromBase64String(value)));
        return (T)new XmlSerializer(typeof(T)).Deserialize(reader)!;
    }
}
