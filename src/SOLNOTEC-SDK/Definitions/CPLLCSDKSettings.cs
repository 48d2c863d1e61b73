/*
 * Holds the flags and texts that say how a paired device is presented to the host; the class only
 * stores values and has no behaviour. Every field starts false or empty except useSaveState, which
 * starts true.
 */
namespace SOLNOTEC.SDK.Definitions
{
  /// <summary>
  /// How a paired device is presented to the host
  /// </summary>
  public class CPLLCSDKSettings
  {
    public bool isTesting;
    public bool isDevice;
    public string ui = string.Empty;
    public string uiTitle = string.Empty;
    public string coverType = string.Empty;
    public string textClose = string.Empty;
    public bool useSaveState = true;
    public bool promptScreen;
    public bool promptClick;
    public bool promptFields;
    public bool promptPin;
    public bool promptAuto;
    public bool promptFeedback;
    public bool promptTileOnly;
    public bool promptPolling;
    public bool promptIcons;
    public bool defClick;
    public bool defFeedback;
    public bool defHome;
    public bool defRoom;
    public bool defTileOnly;
    public string defAuto = string.Empty;
    public bool hasActions;
    public bool hasEvents;
    public bool hasClick;
    public bool hasTileOnly;
    public bool hasPin;
  }
}
