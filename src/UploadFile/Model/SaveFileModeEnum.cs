/*
 * Storage backends a file can be saved to; numbering starts at 1, so the default value 0 matches
 * no member.
 */
using System.ComponentModel;

namespace DalviZa.Common.UploadFile.Model
{
    public enum SaveFileModeEnum
    {
        [Description("本地")]
        Local = 1,//本地
        [Description("Mongo")]
        Mongo = 2,
        [Description("Minio")]
        Minio = 3,
        [Description("OBS")]
        OBS = 4,
        [Description("OSS")]
        OSS = 5,
    }

}
