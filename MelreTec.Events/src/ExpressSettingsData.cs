/*
 * Four public boolean option fields; ToString prints them on one line, showing IsFilter as
 * R2Filter and GenerateIF as GenIF.
 */
namespace MelreTec.Events
{
    public class ExpressSettingsData
    {
        public bool IsFilter;
        public bool IsReprocess;
        public bool IsWRM;
        public bool GenerateIF;
        public override string ToString()
        {
            return $"Express Settings: R2Filter={IsFilter}, Reprocess={IsReprocess}, WRM={IsWRM}, GenIF={GenerateIF}";
        }
    }
}
