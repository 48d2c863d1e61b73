using System;
using System.Collections.Generic;
using System.Globalization;

using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
  /// <summary>
  /// A list of buttons, each configured with a name, a choice and data
  /// </summary>
  public class CPLLCSDKDeviceButtonList : CPLLCSDKDevice
  {
    #region Attributes

    /// <summary>
    /// Receives the index exactly as pressed; press does not check it against the number of
    /// buttons.
    /// </summary>
    public Action<int> onButtonPressed;

    protected readonly CPLLCSDKExtensionUIButtonList _list;

    protected readonly CPLLCSDKSettings settings;

    private readonly string title;

    private readonly string[] choices;

    #endregion

    #region Constructors

    /// <param name="title">Label of the press action; none without it</param>
    /// <param name="choices">What each button's choice can be; no choice without them</param>
    public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECBaseDevice device, string item, int number = 10, string title = null, string[] choices = null) : base(owner, device)
    {
      // Must be assigned before newList runs, because newList reads settings.coverType. newList is
      // virtual and is called from this constructor.
      settings = owner.Settings;
      this.title = title;
      this.choices = choices;
      _list = newList(item, number);
    }

    #endregion

    #region Buttons

    protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
    {
      return new CPLLCSDKExtensionUIButtonList(root, settings.coverType, 0, item, number);
    }

    /// <summary>
    /// Name, choice and data of button index (from 1)
    /// </summary>
    public string[] getValues(int index)
    {
      return _list.getValues(index);
    }

    public void press(int index)
    {
      onConsole?.Invoke($"{device.Name}:press {index}");

      onButtonPressed?.Invoke(index);
    }

    #endregion

    #region Overrides

    protected override void addAttributes(List<ConfigurationItem> items)
    {
      _list.addItems(items, choices);
    }

    public override void RetrieveAttributes()
    {
      _list.retrieve();
    }

    public override void establishActions()
    {
      if (title != null)
      {
        // A missing or non-integer argument is ignored. It is parsed with the invariant culture,
        // so "3" presses button 3.
        root.addAction("press", $"{title} (button number)", args => { if (args.Length > 0 && int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)) press(index); });
      }
    }

    #endregion
  }
}
