/*
 * Common base giving every view model property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Bramemex.Desktop.ViewModels;

public abstract class ViewModelBase : ObservableObject;
