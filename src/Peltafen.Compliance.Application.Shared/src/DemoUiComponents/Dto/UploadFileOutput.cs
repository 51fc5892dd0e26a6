/*
 * Reports an uploaded file's Guid identifier and its file name.
 */
using System;

namespace Peltafen.Compliance.DemoUiComponents.Dto
{
    public class UploadFileOutput
    {
        public Guid Id { get; set; }
        public string FileName { get; set; }
    }
}
