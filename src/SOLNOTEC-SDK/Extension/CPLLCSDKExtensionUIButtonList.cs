using System.Collections.Generic;
using System.Linq;

using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
  /// <summary>
  /// Buttons of a list, each with its configured name, choice and data
  /// </summary>
  public class CPLLCSDKExtensionUIButtonList
  {
    #region Attributes

    protected readonly ICPLLCOwner root;

    protected readonly string[][] buttons;

    private readonly string coverType;

    private readonly int first;

    private readonly string item;

    #endregion

    #region Constructors

    /// <param name="first">Item keys are numbered from first + 1</param>
    /// <param name="item">Label of each button's data</param>
    public CPLLCSDKExtensionUIButtonList(ICPLLCOwner root, string coverType, int first, string item, int number)
    {
      this.root = root;
      this.coverType = coverType;
      this.first = first;
      this.item = item ?? "Data";
      buttons = Enumerable.Range(1, number).Select(i => new[] { $"{coverType} {i}", string.Empty, string.Empty }).ToArray();
    }

    #endregion

    #region Buttons

    private string key(int index, string part)
    {
      return $"{first + index}.{part}";
    }

    public void addItems(List<ConfigurationItem> items, string[] choices)
    {
      for (int i = 1; i <= buttons.Length; i++)
      {
        items.Add(new ConfigurationItem { Id = key(i, "name"), Label = $"{coverType} {i} name", Default = $"{coverType} {i}", Step = "Configuration" });
        if (choices != null)
        {
          items.Add(new ConfigurationItem { Id = key(i, "choice"), Label = $"{coverType} {i} type", Choices = choices, Default = choices[0], Step = "Configuration" });
        }
        items.Add(new ConfigurationItem { Id = key(i, "data"), Label = $"{coverType} {i} {item}", Default = string.Empty, Step = "Configuration" });
      }
    }

    /// <summary>
    /// Read each button's applied values
    /// </summary>
    public void retrieve()
    {
      lock (buttons)
      {
        for (int i = 1; i <= buttons.Length; i++)
        {
          buttons[i - 1] = new[] { root.getValue(key(i, "name")), root.getValue(key(i, "choice")), root.getValue(key(i, "data")) };
        }
      }
    }

    public string[] getValues(int index)
    {
      lock (buttons)
      {
        return index >= 1 && index <= buttons.Length ? buttons[index - 1] : null;
      }
    }

    #endregion
  }

  /// <summary>
  /// Buttons of which one at a time is current
  /// </summary>
  public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
  {
    public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner root, string coverType, int first, string item, int number) : base(root, coverType, first, item, number)
    {
    }

    /// <summary>
    /// Name of the current button; empty when none
    /// </summary>
    public string Current { get; private set; } = string.Empty;

    /// <summary>
    /// The button named mode becomes current, and no other
    /// </summary>
    public void setMode(string mode)
    {
      lock (buttons)
      {
        Current = buttons.Any(button => button[0] == mode) ? mode : string.Empty;
      }
    }
  }
}
