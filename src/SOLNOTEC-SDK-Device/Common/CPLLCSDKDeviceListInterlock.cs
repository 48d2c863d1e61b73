/*
 * Supplies a button list backed by an interlock UI list: it overrides list creation, exposes the
 * list's current item and forwards mode changes, logging creation and mode changes through the
 * console callback.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
	{
		public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
		{
		}
		protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			onConsole?.Invoke($"{device.Name}:newList {item} {number}");
			// Returning the interlock subtype is what lets Current and setMode cast _list to it.
			return new CPLLCSDKExtensionUIListInterlock(root, settings.coverType, 100, item, number);
		}

		/// <summary>
		/// Yields an empty string when _list is not an interlock list or its Current is null.
		/// </summary>
		public string Current => ((_list as CPLLCSDKExtensionUIListInterlock)?.Current)??string.Empty;
		public void setMode(string mode)
		{
			// Does nothing beyond logging if _list is not an interlock list.
			onConsole?.Invoke($"{device.Name}:{nameof(CPLLCSDKDeviceListInterlock)}:setMode {mode}");
			(_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
		}
	}
}
