/*
 * Pairs an INF section name with the SignatureAttributes value it implies; both fields are set
 * once in the constructor.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    class SignatureAttributeName
    {
        public SignatureAttributeName(string sectionName, SignatureAttributes attr)
        {
            this.SectionName = sectionName;
            this.Attr = attr;
        }
        public readonly string SectionName;
        public readonly SignatureAttributes Attr;
    }
}
