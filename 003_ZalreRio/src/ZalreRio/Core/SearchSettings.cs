/*
 * Skin element codes with sparse explicit values; the default is SkinSubPanel.
 */
using System.Windows.Forms;
using MusicBeePlugin;
namespace ZalreRio.Core
{
    public enum SkinElement
	{
		SkinSubPanel = 0,
		SkinButton = 2,
		SkinInputControl = 7,
		SkinInputPanel = 10,
		SkinInputPanelLabel = 14,
		SkinTrackAndArtistPanel = -1,
	}

}
