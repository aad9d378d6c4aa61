/*
 * Describes one blob by its URI, file name, content type, save order and source handle.
 * BlobInfoWithSource pairs that description with the object that owns the handle.
 */
using Briraria.Platform.Storage.Blob.BlobUris;

namespace Briraria.Platform.Storage.Blob;

public class BlobInfo
{
    public BlobUri? Uri { get; set; }
    public string? FileName { get; set; }
    public string? ContentType { get; set; }
    public EntityRowInfo? FurtherProcessingInfo { get; set; }
    public FileToUploadSaveOrder SaveOrder { get; set; }
    public Handle Handle { get; set; }
    
    /// <summary>
    /// This constructor leaves Handle null, while the overload below sets it.
    /// </summary>
    public BlobInfo()
    {
        
    }
    
    public BlobInfo(Handle handle)
    {
        Handle = handle;
    }
}

public class BlobInfoWithSource
{
    public BlobInfo BlobInfo { get; set; }
    public object HandleOwner { get; set; }
    
    public BlobInfoWithSource() {}

    public BlobInfoWithSource(BlobInfo blobInfo, object handleOwner)
    {
        BlobInfo = blobInfo;
        HandleOwner = handleOwner;
    }
}
