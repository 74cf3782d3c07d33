/*
 * Holds one numbered block of uploaded bytes, with the collection created up front so it is never
 * null.
 */
namespace GspiLibrary
{
    using System;
    using System.Collections.ObjectModel;

    public class UploadReplyBlockItem
    {
        public const int UploadBlockSize = 128;

        public UploadReplyBlockItem()
        {
            UploadData = new Collection<byte>();
        }
        
        public UInt16 BlockNumber { get; set; }
        
        public Collection<Byte> UploadData { get; private set; }
    }
}
