/*
 * Describes a file by name, type and token; the two-argument constructor also fills the token,
 * while the parameterless one leaves it null.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Dto
{
    public class FileDto
    {
        [Required]
        public string FileName { get; set; }
        public string FileType { get; set; }
        [Required]
        public string FileToken { get; set; }

        public FileDto()
        {
        }

        public FileDto(string fileName, string fileType)
        {
            FileName = fileName;
            FileType = fileType;
            // Format "N" writes a new GUID as 32 hex digits with no hyphens.
            FileToken = Guid.NewGuid().ToString("N");
        }
    }
}
