/*
 * Carries an array of file paths of databases to remove.
 */
namespace MelreTec.Events
{
    public class RemoveDatabaseEvent
    {
        public string[] FilePaths { get; set; }
    }
}
