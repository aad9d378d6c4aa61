namespace Briraria.Platform.Metadata;

/// <summary>How a date/time column stores its time zone.</summary>
public enum HbmTimezoneType { Local, Utc, WithTimeZone, WithoutTimeZone }

/// <summary>Accuracy of a date/time column.</summary>
public enum HbmAccuracyType { Seconds, Milliseconds, Ticks }

/// <summary>Kind of a mapped object.</summary>
public enum HbmObjectType { }

/// <summary>API access of a mapped class.</summary>
public enum HbmClassApiAccess { }

/// <summary>API access of a mapped property.</summary>
public enum HbmPropertyApiAccess { }
