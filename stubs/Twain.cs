// Stand-in for a TWAIN scanner (a device, not rebuilt): the types and members that the library
// calls. The folder named by the TWAIN_STANDIN_SOURCES environment variable holds the sources:
// each subfolder is one source, named after it, and its image files, in name order, are the
// sheets in its feeder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Leadtools.Codecs;

namespace Leadtools.Twain
{
   /// <summary>
   /// The capabilities that each source offers, with TWAIN's own numbers.
   /// </summary>
   public enum TwainCapabilityType
   {
      PixelType = 0x0101,
      FeederEnabled = 0x1002,
      SupportedCapabilities = 0x1005,
      Frames = 0x1114,
      XResolution = 0x1118
   }

   public enum TwainContainerType
   {
      Array = 3,
      Enumeration = 4,
      OneValue = 5,
      Range = 6
   }

   public enum TwainItemType
   {
      Unknown = -1,
      Int8 = 0,
      Int16 = 1,
      Int32 = 2,
      UInt8 = 3,
      UInt16 = 4,
      UInt32 = 5,
      Bool = 6,
      Fix32 = 7,
      Frame = 8,
      Str32 = 9,
      Str64 = 10,
      Str128 = 11,
      Str255 = 12,
      Str1024 = 13,
      Handle = 15
   }

   public enum TwainGetCapabilityMode
   {
      GetValues = 1,
      GetCurrent = 2,
      GetDefault = 3
   }

   public enum TwainSetCapabilityMode
   {
      Set = 6
   }

   [Flags]
   public enum TwainUserInterfaceFlags
   {
      None = 0
   }

   public enum TwainStartupFlags
   {
      None = 0
   }

   public enum TwainVersion
   {
      Version1 = 1,
      Version2 = 2
   }

   public class TwainException : Exception
   {
      /// <summary>
      /// TWAIN condition codes.
      /// </summary>
      internal const int NoSource = 3, BadValue = 10, SequenceError = 11, Unsupported = 13;

      internal TwainException(int code, string message) : base(message)
      {
         Code = code;
      }

      public int Code { get; }
   }

   public class TwainFrame
   {
      public float LeftMargin { get; set; }
      public float TopMargin { get; set; }
      public float RightMargin { get; set; }
      public float BottomMargin { get; set; }
   }

   [DataContract]
   public class TwainSourceInformation
   {
      [DataMember(Name = "productName")]
      public string ProductName { get; internal set; }
   }

   public class TwainAcquirePageEventArgs : EventArgs
   {
      internal TwainAcquirePageEventArgs(RasterImage image)
      {
         Image = image;
      }

      public RasterImage Image { get; }
      public bool Cancel { get; set; }
   }

   public class TwainCapabilityInformation
   {
      public TwainCapabilityType Type { get; set; }
      public TwainContainerType ContainerType { get; set; }
   }

   public class TwainOneValueCapability
   {
      public TwainItemType ItemType { get; set; }
      public object Value { get; set; }
   }

   public class TwainRangeCapability
   {
      public TwainItemType ItemType { get; set; }
      public object CurrentValue { get; set; }
      public object DefaultValue { get; set; }
      public object StepSize { get; set; }
      public object MinimumValue { get; set; }
      public object MaximumValue { get; set; }
   }

   public class TwainArrayCapability
   {
      public TwainItemType ItemType { get; set; }
      internal List<object> Values { get; } = new List<object>();
      public int Count => Values.Count;
      public object GetValue(int index) => Values[index];
   }

   /// <summary>
   /// A list of values with the positions of the current and the default one.
   /// </summary>
   public class TwainEnumerationCapability : TwainArrayCapability
   {
      public int CurrentIndex { get; set; }
      public int DefaultIndex { get; set; }
   }

   /// <summary>
   /// Information names the container that holds the values; the other containers stay empty.
   /// </summary>
   public class TwainCapability
   {
      public TwainCapabilityInformation Information { get; } = new TwainCapabilityInformation();
      public TwainOneValueCapability OneValueCapability { get; } = new TwainOneValueCapability();
      public TwainRangeCapability RangeCapability { get; } = new TwainRangeCapability();
      public TwainArrayCapability ArrayCapability { get; } = new TwainArrayCapability();
      public TwainEnumerationCapability EnumerationCapability { get; } = new TwainEnumerationCapability();

      internal TwainItemType ItemType
      {
         get
         {
            switch (Information.ContainerType)
            {
               case TwainContainerType.OneValue: return OneValueCapability.ItemType;
               case TwainContainerType.Range: return RangeCapability.ItemType;
               case TwainContainerType.Enumeration: return EnumerationCapability.ItemType;
               default: return ArrayCapability.ItemType;
            }
         }
      }

      internal object CurrentValue
      {
         get
         {
            switch (Information.ContainerType)
            {
               case TwainContainerType.OneValue: return OneValueCapability.Value;
               case TwainContainerType.Range: return RangeCapability.CurrentValue;
               default: return EnumerationCapability.GetValue(EnumerationCapability.CurrentIndex);
            }
         }
      }
   }

   public class TwainSession
   {
      string _source;
      Dictionary<TwainCapabilityType, TwainCapability> _capabilities;

      public event EventHandler<TwainAcquirePageEventArgs> AcquirePage;

      static string SourcesFolder => Environment.GetEnvironmentVariable("TWAIN_STANDIN_SOURCES");

      /// <summary>
      /// The owner handle is ignored and availability means only that the sources folder exists,
      /// whereas a real TWAIN check looks for an installed source manager.
      /// </summary>
      public static bool IsAvailable(IntPtr owner)
      {
         return Directory.Exists(SourcesFolder);
      }

      /// <summary>
      /// Nothing reads the version; one that TWAIN lacks is refused.
      /// </summary>
      public static void SetVersion(TwainVersion version)
      {
         if (!Enum.IsDefined(typeof(TwainVersion), version))
            throw new TwainException(TwainException.BadValue, "TWAIN version " + (int)version + " is not supported");
      }

      /// <summary>
      /// Opens the source manager and selects the default source, as TWAIN does.
      /// </summary>
      public void Startup(IntPtr handle, string manufacturer, string productFamily, string version, string application, TwainStartupFlags flags)
      {
         if (!IsAvailable(handle))
            throw new TwainException(TwainException.NoSource, "No folder of sources in TWAIN_STANDIN_SOURCES");
         Select(Sources().FirstOrDefault());
      }

      public void Shutdown()
      {
         Select(null);
      }

      static string[] Sources()
      {
         return Directory.GetDirectories(SourcesFolder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
      }

      public TwainSourceInformation[] QuerySourceInformation()
      {
         return Sources().Select(name => new TwainSourceInformation { ProductName = name }).ToArray();
      }

      /// <summary>
      /// null selects the default (first) source. A source starts with its default capabilities.
      /// </summary>
      public void SelectSource(string name)
      {
         string[] sources = Sources();
         if (name == null)
            name = sources.FirstOrDefault();
         if (name == null || !sources.Contains(name))
            throw new TwainException(TwainException.NoSource, "There is no source named '" + name + "'");
         Select(name);
      }

      void Select(string name)
      {
         _source = name;
         _capabilities = name == null ? null : DefaultCapabilities();
      }

      public string SelectedSourceName()
      {
         return _source ?? string.Empty;
      }

      /// <summary>
      /// Feeds every sheet of the selected source until a handler cancels.
      /// </summary>
      public void Acquire(TwainUserInterfaceFlags flags)
      {
         // The flags are not read, so no source dialog ever appears, whereas a TWAIN source can
         // show its own interface during acquisition when asked to.
         if (_source == null)
            throw new TwainException(TwainException.SequenceError, "No source is selected");

         using (var codecs = new RasterCodecs())
            foreach (string sheet in Directory.GetFiles(Path.Combine(SourcesFolder, _source)).OrderBy(name => name, StringComparer.Ordinal))
            {
               // Each sheet is loaded as its file stores it, so the XResolution, PixelType and
               // Frames values set on the session change nothing here, whereas a real scanner
               // acquires pages with its current settings.
               var args = new TwainAcquirePageEventArgs(codecs.Load(sheet));
               AcquirePage?.Invoke(this, args);
               if (args.Cancel)
                  break;
            }
      }

      TwainCapability Find(TwainCapabilityType type)
      {
         TwainCapability capability = null;
         if (_capabilities == null || !_capabilities.TryGetValue(type, out capability))
            throw new TwainException(TwainException.Unsupported, "The source does not support capability " + type);
         return capability;
      }

      /// <summary>
      /// GetValues gives the whole container (an array always); GetCurrent and GetDefault give
      /// that value in a one-value container.
      /// </summary>
      public TwainCapability GetCapability(TwainCapabilityType capability, TwainGetCapabilityMode mode)
      {
         TwainCapability found = Find(capability);
         if (mode == TwainGetCapabilityMode.GetValues || found.Information.ContainerType == TwainContainerType.Array)
            return found;

         var one = new TwainCapability();
         one.Information.Type = capability;
         one.Information.ContainerType = TwainContainerType.OneValue;
         one.OneValueCapability.ItemType = found.ItemType;
         one.OneValueCapability.Value = (mode == TwainGetCapabilityMode.GetCurrent ? found : DefaultCapabilities()[capability]).CurrentValue;
         return one;
      }

      /// <summary>
      /// Sets the current value from a one-value container. A value of another type, outside a
      /// range or missing from an enumeration is refused, and an array cannot be set.
      /// </summary>
      public void SetCapability(TwainCapability capability, TwainSetCapabilityMode mode)
      {
         TwainCapability found = Find(capability.Information.Type);
         object value = capability.OneValueCapability.Value;
         var refused = new TwainException(TwainException.BadValue, "Capability " + found.Information.Type + " refuses the value " + value);

         switch (found.Information.ContainerType)
         {
            case TwainContainerType.OneValue:
               if (value == null || value.GetType() != found.OneValueCapability.Value.GetType())
                  throw refused;
               found.OneValueCapability.Value = value;
               break;
            case TwainContainerType.Range:
               TwainRangeCapability range = found.RangeCapability;
               if (!(value is IConvertible) || value is string || Convert.ToDouble(value) < Convert.ToDouble(range.MinimumValue) || Convert.ToDouble(value) > Convert.ToDouble(range.MaximumValue))
                  throw refused;
               range.CurrentValue = Convert.ChangeType(value, range.CurrentValue.GetType());
               break;
            case TwainContainerType.Enumeration:
               int index = found.EnumerationCapability.Values.IndexOf(value);
               if (index < 0)
                  throw refused;
               found.EnumerationCapability.CurrentIndex = index;
               break;
            default:
               throw refused;
         }
      }

      static Dictionary<TwainCapabilityType, TwainCapability> DefaultCapabilities()
      {
         // Every source gets these same fixed capabilities and ranges, whatever its image files
         // hold, unlike a real device, which reports its own.
         var capabilities = new List<TwainCapability>
         {
            new TwainCapability
            {
               Information = { Type = TwainCapabilityType.FeederEnabled, ContainerType = TwainContainerType.OneValue },
               OneValueCapability = { ItemType = TwainItemType.Bool, Value = true }
            },
            new TwainCapability
            {
               Information = { Type = TwainCapabilityType.Frames, ContainerType = TwainContainerType.OneValue },
               OneValueCapability = { ItemType = TwainItemType.Frame, Value = new TwainFrame { RightMargin = 8.5f, BottomMargin = 11f } }
            },
            new TwainCapability
            {
               Information = { Type = TwainCapabilityType.XResolution, ContainerType = TwainContainerType.Range },
               RangeCapability = { ItemType = TwainItemType.Fix32, MinimumValue = 50f, MaximumValue = 600f, StepSize = 50f, DefaultValue = 200f, CurrentValue = 200f }
            },
            new TwainCapability
            {
               Information = { Type = TwainCapabilityType.PixelType, ContainerType = TwainContainerType.Enumeration },
               EnumerationCapability = { ItemType = TwainItemType.UInt16, Values = { (ushort)0, (ushort)1, (ushort)2 }, CurrentIndex = 2, DefaultIndex = 2 }
            },
            new TwainCapability
            {
               Information = { Type = TwainCapabilityType.SupportedCapabilities, ContainerType = TwainContainerType.Array },
               ArrayCapability = { ItemType = TwainItemType.UInt16 }
            }
         };
         capabilities.Last().ArrayCapability.Values.AddRange(capabilities.Select(capability => (object)(ushort)capability.Information.Type));
         return capabilities.ToDictionary(capability => capability.Information.Type);
      }
   }
}
