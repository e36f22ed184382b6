// Replacement for the constants of the zlib port that MsgProcess uses (no registry serves that port).
namespace MobileBaseCommon.zlib
{
    public sealed class zlibConst
    {
        public const int Z_DEFAULT_COMPRESSION = -1;
    }
}
