// Stand-in for the interface manager of the maker's interface library. GetABBYYEnabled is the licence
// check of the ABBYY engine, a licensed product that is not rebuilt here: it always refuses.
namespace GALVANOR.Applications.Interfaces.Global
{
    public static class InterfaceManager
    {
        public static bool TRResiScan { get; set; }

        public static bool GetABBYYEnabled()
        {
            return false;
        }
    }
}
