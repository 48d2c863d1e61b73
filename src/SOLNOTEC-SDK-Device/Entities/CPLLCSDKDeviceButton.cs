using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
  /// <summary>
  /// A button: the host is told when it is pressed
  /// </summary>
  public class CPLLCSDKDeviceButton : CPLLCSDKDevice
  {
    public CPLLCSDKDeviceButton(ICPLLCOwner owner, SOLNOTECButtonDevice device) : base(owner, device)
    {
    }

    public override void establishEvents()
    {
      root.addEvent("pressed", device.Name);
    }

    public void triggerEvent()
    {
      onConsole?.Invoke($"{device.Name}:triggerEvent");

      root.raiseEvent("pressed");
    }
  }
}
