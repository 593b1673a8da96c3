using CommunityToolkit.Mvvm.ComponentModel;

namespace Ui.Kiosk
{
    public class UserAccountViewModel : ObservableObject
    {
        public bool isFirstCheckIn;
    }
}
