/*
 * An empty observable view model; App registers it as transient, so each resolve makes a new one.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ui.Common
{
    public class AdminConfigurationViewModel : ObservableObject { }
}
