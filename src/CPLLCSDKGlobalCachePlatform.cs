using System;
using System.Collections.Generic;
using System.Threading;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.GlobalCache.Platform
{
  public class Platform : CPLLCSDKPlatform
  {
    #region Variables

    private bool subscription = false;

    private volatile bool _disposing = false;

    private readonly object _lock = new object();

    private readonly SOLNOTECGlobalCache list = new SOLNOTECGlobalCache();

    private readonly Dictionary<string, CPLLCSDKPairedEventList> lists = new Dictionary<string, CPLLCSDKPairedEventList>();

    #endregion

    #region Constructors

    static readonly string[] addChoices = new string[] { "Relay / Light", "Sensor / Contact", "Momentary" };

    static readonly string[] sendChoices = new string[] { "Relay / Light", "Sensor / Contact", "Momentary" };

    static SOLNOTECBaseDevice bd = new SOLNOTECBaseDevice()
    {
      Name = "GlobalCache=PLATFORM",
      URL = "http://ir.globalcache.com/DB/ddl/global%20caché/"
    };

    public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources)
    : base(args, resources, bd, "GlobalCache=PLATFORM", "http://ir.globalcache.com/DB/ddl/global%20caché/")
    {
      try
      {
        handleConfigure();

        handlePlatform();
      }
      catch (Exception e)
      {
        onException("GlobalCache=PLATFORM", e);
      }
    }

    #endregion

    #region Overrides

    public override void Dispose()
    {
      onConsole?.Invoke("GlobalCache=PLATFORM.Dispose");

      _disposing = true;

      list.Dispose();

      base.Dispose();
    }

    protected override void handleDebug()
    {
      onConsole?.Invoke("GlobalCache=PLATFORM.handleDebug");

      base.handleDebug();

      list.setConsole(onConsole);
    }

    #endregion

    #region Implementation

    private void handleConfigure()
    {
      onConsole?.Invoke("GlobalCache.handleConfigure");

      cio = new CPLLCIO(prev, eProp);

      if (isTesting)
      {
        cio.onConsole = toConsole;
      }
      cio.onException = onException;

      cio.addStep("Configuration");
      cio.addLM(bd.URL);
      cio.addString(propIPTBL, "IPTBL", "192.168.1.100:4998,192.168.2.100:4998:1,frontaudio:192.168.1.61:1,leftbalcony:192.168.2.39:2...", string.Empty, false, false);
      cio.addAsLights();
      CPLLCIO.fillIn(cio.Args.Definition.Items);

      ConfigurationController = new DelegateDataDrivenConfigurationController(cio.Args, ApplyConfigurationItems);

      cio.ConfigurationController = ConfigurationController;
    }

    private void handlePlatform()
    {
      onConsole?.Invoke("GlobalCache.handlePlatform");

      list.onException = onException;
      list.onError = onError;
      list.onAdd = executeList;
      list.onUpdate = updateList;
      list.onEnd = endList;
      list.onSerialReceived = isSerialReceived;
      list.setConsole(onConsole);
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
      onConsole?.Invoke($"CPLLCSDK[GlobalCache=PLATFORM].ApplyConfigurationItems : {action}, {stepId}");
      try
      {
        if (stepId == "Platform")
        {
          return null;
        }

        base.ApplyConfigurationItems(action, stepId, values);

        if ((action == DataDrivenConfigurationController.ApplyConfigurationAction.Add ||
            (action == DataDrivenConfigurationController.ApplyConfigurationAction.Update &&
            stepId == "Configuration")) && iL.Count == 0)
        {
          if (!subscription || isPropChanged())
          {
            subscription = true;

            linkDone();

            ThreadPool.QueueUserWorkItem(linkPlatform);
          }
        }
      }
      catch (Exception e)
      {
        onException("ApplyConfigurationItems", e);
      }
      return handleApplyConfigurationItemsReturn();
    }

    private bool isPropChanged()
    {
      onConsole?.Invoke("GlobalCache.isPropChanged");

      return prev.ContainsKey(propIPTBL) && prev[propIPTBL].Changed;
    }

    private void linkPlatform()
    {
      onConsole?.Invoke("GlobalCache.linkPlatform");
      try
      {
        if (_disposing == true)
        {
          return;
        }

        string config = cio.getString(propIPTBL) ?? string.Empty;

        string[] cfgs = config.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);

        bool linked = list.Link(cfgs);

        if (_disposing == true)
        {
          return;
        }
        if (linked == true)
        {
          linkDone();
        }
        else
        {
          linkAgain(new Action(linkPlatform));
        }
      }
      catch (Exception e)
      {
        onException("linkPlatform", e);
      }
    }

    private void executeList(SOLNOTECBaseDevice device)
    {
      onConsole?.Invoke($"GlobalCache.executeList: {device.ID} => {device.Name}");
      try
      {
        lock (_lock)
        {
          if (_disposing == true ||
              filterPairedDevice(device) == true)
          {
            return;
          }

          IPlatformExtension _device = null;

          if (device is GlobalCacheRelay)
          {
            _device = new CPLLCSDKPairedSwitch(this, (GlobalCacheRelay)device, isTesting, null, null, null);
          }
          else if (device is GlobalCacheSensor)
          {
            _device = new CPLLCSDKPairedBinarySensor(this, (GlobalCacheSensor)device, isTesting, "Sensor / Contact", "Momentary");
          }
          else
          if (device is GlobalCacheSerial)
          {
            _device = new CPLLCSDKPairedButtonList(this, (GlobalCacheSerial)device, "Send Binary", sendChoices, "Buffer / String to Send", 10, isTesting)
            {
              Settings = { useSaveState = false, uiTitle = "CONTROLLER" }
            };
          }
          else
          if (device is GlobalCacheIR)
          {
            _device = new CPLLCSDKPairedButtonList(this, (GlobalCacheIR)device, "Send IR", addChoices, "IDX Address:Idx CommIdx - SENDIR,IDX:Idx,Count", 20, isTesting)
            {
              Settings = { useSaveState = false, uiTitle = "REMOTE" }
            };
          }
          else
          if (device.ID.EndsWith("-RX"))
          {
            CPLLCSDKPairedEventList sl = new CPLLCSDKPairedEventList(this, device, null, null, 20, isTesting);
            sl.Settings.uiTitle = "EVENTS";

            lock (lists)
            {
              lists[device.ID] = sl;
            }
            _device = sl;
          }

          if (_device != null)
          {
            establishPairedDevice(_device, device, _device.UxCategory);
          }
        }
      }
      catch (Exception e)
      {
        onException("executeList", e);
      }
    }

    private void endList()
    {
      onConsole?.Invoke($"GlobalCache.endList");

      try
      {
        if (_disposing == true)
        {
          return;
        }

        lock (_lock)
        {
          onEnd();
        }
      }
      catch (Exception e)
      {
        onException("endList", e);
      }
    }

    protected override void onPairedAgain(IPlatformExtension old, IPlatformExtension fresh, SOLNOTECBaseDevice device)
    {
      onConsole?.Invoke($"GlobalCache.onPairedAgain: { device?.ID}");
      try
      {
        base.onPairedAgain(old, fresh, device);

        CPLLCSDKPairedEventList sl = fresh as CPLLCSDKPairedEventList;
        if (sl == null ||
            device == null)
        {
          return;
        }

        lock (lists)
        {
          lists[device.ID] = sl;
        }
      }
      catch (Exception e)
      {
        onException("onPairedAgain", e);
      }
    }

    private void updateList(SOLNOTECBaseDevice device)
    {
      onConsole?.Invoke($"GlobalCache.updateList: {device.ID}");

      try
      {
        onUpdate(device);
      }
      catch (Exception e)
      {
        onException("updateList", e);
      }
    }

    private void isSerialReceived(GlobalCacheSerial device, string data)
    {
      onConsole?.Invoke($"GlobalCache[{device.ID}].serialReceived : {data?.Length}");

      try
      {
        CPLLCSDKPairedEventList sl;
        lock (lists)
        {
          lists.TryGetValue(device.Received.ID, out sl);
        }
        if (sl == null)
        {
          return;
        }
        
        int matched = sl.match(data);

        onConsole?.Invoke($"GlobalCache[{device.ID}].serialReceived : Matched[{matched}]");
      }
      catch (Exception e)
      {
        onException("isSerialReceived", e);
      }
    }

    private void linkPlatform(object o)
    {
      linkPlatform();
    }

    #endregion
  }
}
