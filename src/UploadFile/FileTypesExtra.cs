/*
 * Myrmec records for the Office formats, which the sniffer's own sets leave out. The zip-based
 * formats (docx, xlsx, pptx) share the zip signature and the older ones (doc, xls, ppt) the
 * compound-file one, so the signature alone cannot tell them apart: each record names all three.
 */
using Myrmec;

namespace DalviZa.Common.UploadFile;

public static class FileTypesExtra
{
    public static readonly List<Record> Extra = new()
    {
        new Record("docx,xlsx,pptx", "50 4B 03 04"),
        new Record("doc,xls,ppt", "D0 CF 11 E0 A1 B1 1A E1"),
    };
}
