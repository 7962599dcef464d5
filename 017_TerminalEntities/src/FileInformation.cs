/*
 * Describes a file by its MD5 checksum string and its length.
 */
namespace Terminal.Entities
{
    public class FileInformation
    {
        public string MD5 { get; set; }
        
        public int Length { get; set; }
    }
}
