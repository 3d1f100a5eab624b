/*
 * Plain holder pairing a Name string with a Path string.
 */
namespace AlreDor.ViewModel
{
    public class VMRecentFile
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
