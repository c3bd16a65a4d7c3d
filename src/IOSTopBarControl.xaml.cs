/*
 * Content view whose layout comes from its XAML, compiled at build time.
 */
namespace RALNEVEX;

using Microsoft.Maui.Controls.Xaml;
using RALNEVEX.TriggerActions;
using RALNEVEX.ViewModels;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class IOSTopBarControl : ContentView
{
	public IOSTopBarControl()
	{
		// Builds the XAML-declared children; they are unavailable before this call.
		InitializeComponent();
	}
}
