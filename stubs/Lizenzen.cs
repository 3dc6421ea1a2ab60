// Stand-in for the program's licence service, which can't be had here. It is compiled into the
// library and grants no licence of any type: every count is 0.
namespace Fenvito.Security.Basis {
    public static class Lizenzen {
        public static int GetLicenseCount(LizenzTyp LizenzTyp) {
            return 0;
        }
    }
}
