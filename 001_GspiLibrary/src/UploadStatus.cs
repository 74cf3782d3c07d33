/*
 * Names the numeric status codes an upload session reports, from opening and closing to refusals
 * and aborts.
 */
namespace GspiLibrary
{
    public enum UploadStatus
    {
        UploadOpened = 2,
        UploadClosed = 3,
        UploadNotAllowed = 32,
        UploadSessionAlreadyOpen = 33,
        UploadSessionNotOpen = 34,
        BlockCannotBeProcessed = 37,
        UnableToUploadRequestedArea = 39,
        UploadAborted = 50,
    }
}
