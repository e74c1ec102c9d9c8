/*
 * Hosts a XAML-defined AudioGroupPreview and exposes it to callers as GroupControl.
 */
using System.Windows.Controls;

namespace FENVETIA.UI.Preview;

public partial class AudioPreview : UserControl
{
	public AudioPreview()
	{
		InitializeComponent();
	}

	public AudioGroupPreview GroupControl => Group;
}
