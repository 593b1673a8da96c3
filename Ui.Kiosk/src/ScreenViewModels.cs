/*
 * Eight view models that only derive ObservableObject and declare no properties or commands, so a
 * binding on them finds no property.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ui.Kiosk
{
    public class CameraViewModel : ObservableObject { }
    public class AdminLogInViewModel : ObservableObject { }
    public class AdminLogOutViewModel : ObservableObject { }
    public class AdminMainMenuViewModel : ObservableObject { }
    public class AdminDeviceTestsViewModel : ObservableObject { }
    public class AdminSendTestsReportViewModel : ObservableObject { }
    public class CashCheckoutViewModel : ObservableObject { }
    public class CheckoutFailureInsufficientFundsViewModel : ObservableObject { }
}
