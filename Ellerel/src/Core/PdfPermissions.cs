/*
 * Eight permission bits that the Flags attribute lets callers OR into one mask.
 */
using System;

namespace Ellerel.Core
{
    [Flags]
    public enum PdfPermissions
    {
        NONE = 0,
        PRINT = 1 << 0,
        MODIFY_CONTENTS = 1 << 1,
        COPY_CONTENT = 1 << 2,
        ANNOTATE = 1 << 3,
        FILL_FORMS = 1 << 4,
        EXTRACT_FOR_ACCESSIBILITY = 1 << 5,
        ASSEMBLE_DOCUMENT = 1 << 6,
        PRINT_HIGH_RESOLUTION = 1 << 7,
        /// <summary>
        /// 255 sets bits 0 through 7, so it equals every flag above combined.
        /// </summary>
        ALL = 255
    }
}
