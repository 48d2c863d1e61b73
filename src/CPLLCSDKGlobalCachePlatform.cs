/*
 * Connects a driver platform to the controllers listed in one configuration string and pairs every
 * device they report with a driver-side extension. The constructor builds the configuration steps
 * and wires callbacks on the globalCache object. When configuration is applied, the link runs on a
 * thread-pool thread. That thread splits the address list, calls globalCache.Link, and retries
 * through linkAgain if linking fails. Reported devices arrive in addDevice, which picks an
 * extension by device type. Devices whose ID ends in "-RX" get an event list, kept in eventLists,
 * and serialReceived later matches incoming serial text against it. _lock serializes pairing with
 * end-of-list handling, and _disposing stops work that is still in flight during Dispose.
 */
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

    /// <summary>
    /// Set when the first link is requested; after that, isPropChanged alone decides whether a
    /// later apply links again.
    /// </summary>
    private bool linkStarted = false;

    /// <summary>
    /// Volatile because the thread-pool link thread and the controller callbacks read it while
    /// Dispose sets it on another thread.
    /// </summary>
    private volatile bool _disposing = false;

    /// <summary>
    /// Held by addDevice and endList so that end-of-list processing never interleaves with pairing
    /// a device.
    /// </summary>
    private readonly object _lock = new object();

    private readonly SOLNOTECGlobalCache globalCache = new SOLNOTECGlobalCache();

    /// <summary>
    /// Maps each "-RX" device ID to its event list. addDevice and onPairedAgain write it and
    /// serialReceived reads it, always under a lock on the dictionary itself rather than _lock.
    /// </summary>
    private readonly Dictionary<string, CPLLCSDKPairedEventList> eventLists = new Dictionary<string, CPLLCSDKPairedEventList>();

    #endregion

    #region Constructors

    static readonly string[] irChoices = new string[] { "Relay / Light", "Sensor / Contact", "Momentary" };

    static readonly string[] serialChoices = new string[] { "Relay / Light", "Sensor / Contact", "Momentary" };

    /// <summary>
    /// Static and shared by every instance; its Name and URL go to the base constructor and to the
    /// manual step of the configuration.
    /// </summary>
    static SOLNOTECBaseDevice platformDevice = new SOLNOTECBaseDevice()
    {
      Name = "GlobalCache=PLATFORM",
      URL = "http://ir.globalcache.com/DB/ddl/global%20caché/"
    };

    public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources)
    : base(args, resources, platformDevice, platformDevice.Name, platformDevice.URL)
    {
      // Setup failures are passed to onException instead of escaping the constructor.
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

      // Set before globalCache is disposed, so a link attempt or callback that finishes afterwards
      // sees it and returns.
      _disposing = true;

      globalCache.Dispose();

      base.Dispose();
    }

    protected override void handleDebug()
    {
      onConsole?.Invoke("GlobalCache=PLATFORM.handleDebug");

      base.handleDebug();

      // Hands globalCache the console delegate after the base has processed the debug change.
      globalCache.setConsole(onConsole);
    }

    #endregion

    #region Implementation

    private void handleConfigure()
    {
      onConsole?.Invoke("GlobalCache.handleConfigure");

      // Built from prev, the same map that isPropChanged later inspects for changes.
      cio = new CPLLCIO(prev, defaults);

      if (isTesting)
      {
        cio.onConsole = toConsole;
      }
      cio.onException = onException;

      cio.addStep("Configuration");
      cio.addManual(platformDevice.URL);
      // The placeholder hint shows the separator-delimited entry format that linkPlatform splits
      // apart.
      cio.addString(propIPTBL, "IPTBL", "192.168.1.100:4998,192.168.2.100:4998:1,frontaudio:192.168.1.61:1,leftbalcony:192.168.2.39:2...", string.Empty, false, false);
      cio.addAsLights();
      CPLLCIO.fillIn(cio.Args.Definition.Items);

      // Applied values reach ApplyConfigurationItems through this controller; cio keeps the same
      // instance.
      ConfigurationController = new DelegateDataDrivenConfigurationController(cio.Args, ApplyConfigurationItems);

      cio.ConfigurationController = ConfigurationController;
    }

    private void handlePlatform()
    {
      onConsole?.Invoke("GlobalCache.handlePlatform");

      // Routes globalCache events: new devices to addDevice, changes to updateDevice, the end of a
      // device listing to endList, and serial data to serialReceived.
      globalCache.onException = onException;
      globalCache.onError = onError;
      globalCache.onAdd = addDevice;
      globalCache.onUpdate = updateDevice;
      globalCache.onEnd = endList;
      globalCache.onSerialReceived = serialReceived;
      globalCache.setConsole(onConsole);
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
      onConsole?.Invoke($"CPLLCSDK[GlobalCache=PLATFORM].ApplyConfigurationItems : {action}, {stepId}");
      try
      {
        // The Platform step returns null without applying any values.
        if (stepId == "Platform")
        {
          return null;
        }

        base.ApplyConfigurationItems(action, stepId, values);

        // A link happens only on Add, or on Update of the Configuration step, and only when the
        // base reported no errors.
        if ((action == DataDrivenConfigurationController.ApplyConfigurationAction.Add ||
            (action == DataDrivenConfigurationController.ApplyConfigurationAction.Update &&
            stepId == "Configuration")) && errors.Count == 0)
        {
          // The first qualifying apply always links. A later one links only if IPTBL changed, so
          // an Update with the same address list leaves the current link alone.
          if (!linkStarted || isPropChanged())
          {
            linkStarted = true;

            linkDone();

            // Link can block, so it runs on the thread pool and applying configuration returns
            // without waiting.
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

      // A missing IPTBL entry counts as unchanged.
      return prev.ContainsKey(propIPTBL) && prev[propIPTBL].Changed;
    }

    private void linkPlatform()
    {
      onConsole?.Invoke("GlobalCache.linkPlatform");
      try
      {
        // Checked both before and after Link, because Dispose can run while Link is blocking.
        if (_disposing == true)
        {
          return;
        }

        string config = cio.getString(propIPTBL) ?? string.Empty;

        // Example: "a:1, b:2;c" gives ["a:1","b:2","c"]. Empty entries are dropped, so an empty
        // configuration yields an empty array.
        string[] addresses = config.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);

        bool linked = globalCache.Link(addresses);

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
          // On failure this method hands itself to linkAgain, so the whole read-split-link
          // sequence repeats.
          linkAgain(linkPlatform);
        }
      }
      catch (Exception e)
      {
        onException("linkPlatform", e);
      }
    }

    private void addDevice(SOLNOTECBaseDevice device)
    {
      onConsole?.Invoke($"GlobalCache.executeList: {device.ID} => {device.Name}");
      try
      {
        lock (_lock)
        {
          // Skipped while disposing, or when filterPairedDevice rejects the device.
          if (_disposing == true ||
              filterPairedDevice(device) == true)
          {
            return;
          }

          IPlatformExtension extension = null;

          // Type tests run in order and the first match wins. A device matching none of them whose
          // ID does not end in "-RX" gets no extension and is not paired.
          if (device is GlobalCacheRelay)
          {
            extension = new CPLLCSDKPairedSwitch(this, (GlobalCacheRelay)device, isTesting, null, null, null);
          }
          else if (device is GlobalCacheSensor)
          {
            extension = new CPLLCSDKPairedBinarySensor(this, (GlobalCacheSensor)device, isTesting, "Sensor / Contact", "Momentary");
          }
          else
          if (device is GlobalCacheSerial)
          {
            extension = new CPLLCSDKPairedButtonList(this, (GlobalCacheSerial)device, "Send Binary", serialChoices, "Buffer / String to Send", 10, isTesting)
            {
              Settings = { useSaveState = false, uiTitle = "CONTROLLER" }
            };
          }
          else
          if (device is GlobalCacheIR)
          {
            extension = new CPLLCSDKPairedButtonList(this, (GlobalCacheIR)device, "Send IR", irChoices, "IDX Address:Idx CommIdx - SENDIR,IDX:Idx,Count", 20, isTesting)
            {
              Settings = { useSaveState = false, uiTitle = "REMOTE" }
            };
          }
          else
          if (device.ID.EndsWith("-RX"))
          {
            // Registered before establishPairedDevice, so serial data can be matched as soon as
            // the device is paired.
            CPLLCSDKPairedEventList eventList = new CPLLCSDKPairedEventList(this, device, null, null, 20, isTesting);
            eventList.Settings.uiTitle = "EVENTS";

            lock (eventLists)
            {
              // The indexer replaces any earlier list stored under the same ID.
              eventLists[device.ID] = eventList;
            }
            extension = eventList;
          }

          if (extension != null)
          {
            // Each extension supplies its own UxCategory for pairing.
            establishPairedDevice(extension, device, extension.UxCategory);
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
          // Runs under _lock so the end of a listing waits for any addDevice call still pairing.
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
        // The base handles re-pairing first. Only when the fresh extension is an event list does
        // the map entry change, so later serial data reaches the new list instead of the old one.
        base.onPairedAgain(old, fresh, device);

        CPLLCSDKPairedEventList eventList = fresh as CPLLCSDKPairedEventList;
        if (eventList == null ||
            device == null)
        {
          return;
        }

        lock (eventLists)
        {
          eventLists[device.ID] = eventList;
        }
      }
      catch (Exception e)
      {
        onException("onPairedAgain", e);
      }
    }

    private void updateDevice(SOLNOTECBaseDevice device)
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

    private void serialReceived(GlobalCacheSerial device, string data)
    {
      onConsole?.Invoke($"GlobalCache[{device.ID}].serialReceived : {data?.Length}");

      try
      {
        CPLLCSDKPairedEventList eventList;
        lock (eventLists)
        {
          // Looked up by the device's Received ID, not its own ID. With no registered list, the
          // data is dropped.
          eventLists.TryGetValue(device.Received.ID, out eventList);
        }
        if (eventList == null)
        {
          return;
        }
        
        // The match count is used only for logging.
        int matched = eventList.match(data);

        onConsole?.Invoke($"GlobalCache[{device.ID}].serialReceived : Matched[{matched}]");
      }
      catch (Exception e)
      {
        onException("isSerialReceived", e);
      }
    }

    /// <summary>
    /// WaitCallback-shaped overload so the link can be queued with ThreadPool.QueueUserWorkItem.
    /// </summary>
    private void linkPlatform(object o)
    {
      linkPlatform();
    }

    #endregion
  }
}
