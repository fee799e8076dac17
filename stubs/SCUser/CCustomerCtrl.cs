// Stand-in for the front end's customer-licence component (SCUser), written for this project: no feature is licensed.
namespace SCUser
{
    /// <summary>
    /// The customer's licence. The stand-in has no licence data: every feature answers "not licensed",
    /// so the files run their unlicensed branches.
    /// </summary>
    public class CCustomerCtrl
    {
        private static readonly CCustomerCtrl m_Instance = new CCustomerCtrl();

        public static CCustomerCtrl getInstance { get { return m_Instance; } }

        /// <summary>Is the feature with this id licensed? Never, in the stand-in.</summary>
        public bool HasFeature(long featureId)
        {
            return false;
        }

        public bool HasFeature(Feature feature) { return HasFeature((long)feature); }
        public bool HasFeature(FEATURE feature) { return HasFeature((long)feature); }
        public bool HasFeature(CApp_Features feature) { return HasFeature((long)feature); }
        public bool HasFeature(EU_RTCode feature) { return HasFeature((long)feature); }
    }
}
