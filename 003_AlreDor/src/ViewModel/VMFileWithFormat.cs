/*
 * Holds a settable header string paired with a file extension.
 */
namespace AlreDor.ViewModel
{
    public class VMFileWithFormat
    {
        public string Header { get; set; }

        public string Extension { get; set; }

        public VMFileWithFormat()
        {
        }
    }
}
