/*
 * Keeps the list of tools VIST offers and mirrors tool selection and per-device states between the
 * GUI and VIST. VIST pushes its tool list as JSON through a property observer; ReadToolsFromJSON
 * parses it, merges in tools loaded by AddOfflineTools, puts a "none" entry first and raises
 * ToolListChangedEvent. Selections are written as device{N}Tool properties, and while VIST is
 * disconnected SelectTool raises the selection events itself from the offline list.
 * AddPortalStateChangedCallbacks ties each Portal's tool, syringe, aspiration, pacing and
 * inflation flags to VIST properties.
 */
using System;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Text;
using System.IO;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace DallaVel
{
  class ToolState
  {
    VISTCommunication vistCommunication;
    /// <summary>
    /// Read by HasToolOnDeviceIndex, where a null or "none" id means no tool.
    /// </summary>
    public Dictionary<int, String> SelectedToolIds = new Dictionary<int, string>();
    public Dictionary<int, String> SelectedCategories = new Dictionary<int, string>();
    /// <summary>
    /// Starts with only a "none" entry; ReadToolsFromJSON replaces it wholesale with each parsed
    /// list.
    /// </summary>
    ObservableCollection<Tool> availableTools = new ObservableCollection<Tool>();
    /// <summary>
    /// Merged into every VIST list and used by SelectTool while VIST is disconnected.
    /// </summary>
    ObservableCollection<Tool> offlineTools = new ObservableCollection<Tool>();

    public delegate void ToolListChanged();
    public event ToolListChanged ToolListChangedEvent = delegate { };
    public delegate void SelectedToolChanged(Tool t, int deviceIndex);
    public event SelectedToolChanged SelectedToolChangedEvent = delegate { }; // indexed by deviceIndex
    public delegate void UpdateReboaTool(String toolId, int deviceIndex);
    public event UpdateReboaTool UpdateReboaToolEvent = delegate {};
    public delegate void SendTrackingDataToVist(int ind);
    public event SendTrackingDataToVist SendTrackingDataToVistEvent = delegate { }; // indexed by deviceIndex


    public ToolState(VISTCommunication vistCommunication)
    {
      availableTools.Add(new Tool { Name = "none", Id = "none" });
      this.vistCommunication = vistCommunication;

      // Dispatcher.Invoke runs the parse and the ToolListChangedEvent handlers synchronously on
      // the UI thread.
      vistCommunication.AddPropertyChangedObserver("laerdal.availableTools",
        prop =>
        {
          System.Windows.Application.Current.Dispatcher.Invoke(new Action(delegate {
            ReadToolsFromJSON(prop.value);
          }), null);
        });
    }

    public ObservableCollection<Tool> GetToolsForDeviceIndex(int deviceIndex, String category = null)
    {
      // A null or empty category matches all tools. The built-in "none" tool has no Portal, so its
      // OnDeviceIndex is 5 and it only appears in device 5's list.
      return new ObservableCollection<Tool>(availableTools.Where(t => t.OnDeviceIndex == deviceIndex).Where(t => string.IsNullOrEmpty(category) || t.Category == category));
    }


    /// <summary>
    /// True once any listed index has a selected id other than null or "none"; an empty list gives
    /// false.
    /// </summary>
    public bool HasToolOnDeviceIndex(List<int> index)
    {
      foreach(int i in index)
      {
        if (SelectedToolIds.ContainsKey(i))
        {
          if (SelectedToolIds[i] != null && SelectedToolIds[i] != "none")
          {
            return true;
          }
        }
        
      }
      return false;
    }

    public bool SelectTool(int deviceIndex, String toolId)
    {
      // Device 0 only supports clearing a placed tool: "none" sends removePlacedTool and succeeds,
      // any other id is refused.
      if (deviceIndex == 0)
      {
        if (toolId == "none")
        {
          vistCommunication.SendEventToVist("removePlacedTool");
          return true;
        }
        else
        {
          return false;
        }
      }
      else
      {
        // Other devices publish the choice as a property, e.g. device 2 sets the device2Tool
        // property, then raise SendTrackingDataToVistEvent for that device.
        vistCommunication.SetProperty("laerdal.device" + deviceIndex + "Tool", toolId);
        SendTrackingDataToVistEvent(deviceIndex);
      }

      // When connected, no events are raised here; the VISTdevice{N}Tool observer raises them once
      // VIST reports the change.
      if (vistCommunication.IsConnected)
      {
        return true;
      }

      // VIST is not connected, so simulate the receipt of the OnDeviceToolChanged event.
      if (toolId == "none")
      {
        SelectedToolChangedEvent(new Tool { Name = "none", Id = "none" }, deviceIndex);
        if (deviceIndex == 1 || deviceIndex == 5)
        {
          UpdateReboaToolEvent(toolId, deviceIndex);
        }
        return true;
      }

      // Offline tools must match on both id and device; with no match the selection fails.
      Tool offlineTool = offlineTools.FirstOrDefault(t => t.Id == toolId && t.OnDeviceIndex == deviceIndex);
      if (offlineTool != null)
      {
          SelectedToolChangedEvent(offlineTool, deviceIndex);
        if (deviceIndex == 1  || deviceIndex == 5)
        {
          UpdateReboaToolEvent(toolId, deviceIndex);
        }
        return true;
      }
      return false;
    }

    /// <summary>
    /// Bulk form of SelectTool's property write: device 0 and portals without a tool id are
    /// skipped, and no selection events are raised.
    /// </summary>
    public void PostToolSelectionToVIST(ObservableCollection<Portal> portals)
    {
      foreach (Portal p in portals)
      {
        if (p.DeviceIndex != 0 && p.Tool != null && p.Tool.Id != null)
        {
          vistCommunication.SetProperty("laerdal.device" + p.DeviceIndex + "Tool", p.Tool.Id);
          SendTrackingDataToVistEvent(p.DeviceIndex);
        }
      }
    }

    public void SetSyringe(int deviceIndex, String injectionType)
    {
      // Event arguments are '?'-separated, e.g. device 3 with type T sends setSyringe?device3?T.
      vistCommunication.SendEventToVist("setSyringe?device" + deviceIndex + "?" + injectionType);
    }

    public void Aspirate(int deviceIndex)
    {
      vistCommunication.SendEventToVist("aspirate?device" + deviceIndex);
    }

    public void Pace(int deviceIndex)
    {
      vistCommunication.SendEventToVist("pace?device" + deviceIndex);
    }

    public void PlaceTool(int deviceIndex)
    {
      vistCommunication.SendEventToVist("placeTool?device" + deviceIndex);
    }

    public void InflateBalloon(int deviceIndex)
    {
      vistCommunication.SendEventToVist("inflateBalloon?device" + deviceIndex);
    }

    public Tool getToolFromAvailableTools(String toolId)
    {
      return availableTools.FirstOrDefault(t => t.Id == toolId);
    }

    public void AddPortalStateChangedCallbacks(ObservableCollection<Portal> portals)
    {
      foreach (Portal portal in portals)
      {
        if (portal.DeviceIndex == 0)
          continue;
        
        vistCommunication.AddPropertyChangedObserver("laerdal.VISTdevice" + portal.DeviceIndex + "Tool",
          prop =>
          {
            // An unknown id yields a blank Tool with a null Id, so UpdateReboaToolEvent gets an
            // empty string.
            Tool t = availableTools.FirstOrDefault(j => j.Id == prop.value)
                    ?? new Tool();
            SelectedToolChangedEvent(t, portal.DeviceIndex);
            if (portal.DeviceIndex == 1 || portal.DeviceIndex == 5)
            {
              UpdateReboaToolEvent(t.Id ?? "", portal.DeviceIndex);
            }
          });
      }

      vistCommunication.AddPropertyChangedObserver("laerdal.activeSyringeDeviceNameAndInjectionType",
        prop =>
        {
          // Values other than exactly two '?'-separated parts are ignored. E.g.
          // "device3?gelatine_slurry" sets ActiveSlurry only on portal 3, and every other portal
          // gets both flags cleared.
          String[] value = prop.value.Split('?');
          if (value.Length != 2)
            return;
          String deviceName = value[0];
          String injectionType = value[1];
          // Only the last character is read, so single-digit indices work; a non-digit yields -1,
          // which matches no portal.
          int activeDeviceIndex = (int)Char.GetNumericValue(deviceName.Last());

          foreach (Portal p in portals)
          {
            p.ActiveSyringe = p.DeviceIndex == activeDeviceIndex && injectionType != "gelatine_slurry";
            p.ActiveSlurry = p.DeviceIndex == activeDeviceIndex && injectionType == "gelatine_slurry";
          }
        });

      vistCommunication.AddPropertyChangedObserver("laerdal.aspiratingOnDevice",
        prop =>
        {
          String value = prop.value;
          // A null or empty value clears Aspirating everywhere; otherwise only the portal numbered
          // by the value's last digit is set.
          if (!String.IsNullOrEmpty(value))
          {
            int aspiratingDeviceIndex = (int)Char.GetNumericValue(value.Last());
            foreach (Portal p in portals)
            {
              p.Aspirating = p.DeviceIndex == aspiratingDeviceIndex;
            }
          }
          else
          {
            foreach (Portal p in portals)
            {
              p.Aspirating = false;
            }
          }
        });

      vistCommunication.AddPropertyChangedObserver("laerdal.pacingOnDevice",
        prop =>
        {
          String value = prop.value;
          // Same scheme as aspiration: the trailing digit picks the one pacing portal.
          if (!String.IsNullOrEmpty(value))
          {
            int pacingDeviceIndex = (int)Char.GetNumericValue(value.Last());
            foreach (Portal p in portals)
            {
              p.Pacing = p.DeviceIndex == pacingDeviceIndex;
            }
          }
          else
          {
            foreach (Portal p in portals)
            {
              p.Pacing = false;
            }
          }
        });

      vistCommunication.AddPropertyChangedObserver("laerdal.inflationOnDevices",
        prop =>
        {
          foreach (Portal p in portals)
          {
            // Several devices can be listed; a portal counts as inflated when its "device{N}" text
            // occurs anywhere in the value.
            p.IsInflatedFromGui = prop.value.Contains("device" + p.DeviceIndex);
          }
        });
    }

    public void AddOfflineTools(String json)
    {
      // Replaces any previous offline list; unlike ReadToolsFromJSON, a SerializationException is
      // not caught here.
      DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ObservableCollection<Tool>));
      using (MemoryStream str = new MemoryStream(Encoding.UTF8.GetBytes(json)))
        offlineTools = ser.ReadObject(str) as ObservableCollection<Tool>;
    }
        
    public void PrePlaceToolsOnStart(String prePlacedToolsAvailable)
    {
      if (prePlacedToolsAvailable == "cello_8F")
      {
        if (System.Windows.MessageBoxResult.Yes == System.Windows.MessageBox.Show("Do you want to skip the carotid access phase and have a balloon guiding catheter pre-placed in the target carotid artery?", "Skip access to carotids?", System.Windows.MessageBoxButton.YesNo))
        {
          vistCommunication.SendEventToVist("prePlaceTools");
        }
      }
    }

    public void ReadToolsFromJSON(String json)
    {
      DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ObservableCollection<Tool>));
      using (MemoryStream str = new MemoryStream(Encoding.UTF8.GetBytes(json)))
      {
        try
        {
          // On malformed JSON the previous list is kept and no event is raised.
          availableTools = ser.ReadObject(str) as ObservableCollection<Tool>;
        }
        catch (SerializationException)
        {
          return;
        }

        // Offline tools absent from VIST's list, by id and device, go to the front, so offline A
        // then B end up as B, A ahead of VIST's tools.
        foreach (Tool offlineTool in offlineTools)
        {
          if (!availableTools.Any(t => t.Id == offlineTool.Id && t.OnDeviceIndex == offlineTool.OnDeviceIndex))
          {
            availableTools.Insert(0, offlineTool);
          }
        }

        // Inserted last so "none" is always first.
        availableTools.Insert(0, new Tool { Name = "none", Id = "none" });

        ToolListChangedEvent();
      }
    }
  }

  [DataContract]
  class Tool
  {
    [DataMember(Name = "name")]
    public String Name { get; set; }
    [DataMember(Name = "id")]
    public String Id { get; set; }
    [DataMember(Name = "shape")]
    public String Shape { get; set; }
    [DataMember(Name = "category")]
    public String Category { get; set; }
    [DataMember(Name = "injector")]
    public Boolean Injector { get; set; }
    [DataMember(Name = "slurry")]
    public Boolean Slurry { get; set; }
    [DataMember(Name = "aspiration")]
    public Boolean Aspiration { get; set; }
    [DataMember(Name = "pacing")]
    public Boolean Pacing { get; set; }
    [DataMember(Name = "toolCanBePlaced")]
    public Boolean ToolCanBePlaced { get; set; }
    [DataMember(Name = "inflateFromGui")]
    public Boolean InflateFromGui { get; set; }
    [DataMember(Name = "portal")]
    public String Portal { get; set; }
    [DataMember(Name = "tracker")]
    public int TrackerIndex { get; set; }
    [DataMember(Name = "disabled")]
    public Boolean Disabled { get; set; }
    [DataMember(Name = "warning")]
    public String Warning { get; set; }
    [DataMember(Name = "description")]
    public String Description { get; set; }

    public String DisplayName
    {
      get
      {
        // Prefers "Category, Description" when both are set, e.g. "X, Y"; otherwise Name, then
        // "none".
        if (!string.IsNullOrEmpty(Category) && !string.IsNullOrEmpty(Description))
          return Category + ", " + Description;
        if (!string.IsNullOrEmpty(Name))
          return Name;
        return "none";
      }
    }

    public int OnDeviceIndex
    {
      get 
      {
        // Tools on portal_0 map to device TrackerIndex + 1, e.g. tracker 2 gives device 3; any
        // other or missing portal maps to device 5.
        if (Portal == "portal_0")
          return TrackerIndex + 1;
        return 5; //ReboaTool
      }
    }
  }
}
