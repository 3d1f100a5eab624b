/*
 * Declares a menu view model that passes its title to the VMDialogBase constructor.
 */
namespace AlreDor.ViewModel {
    public class VMMenuBase : VMDialogBase {
        public VMMenuBase(string title) : base(title) {
        }
    }
}
