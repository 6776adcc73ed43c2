/*
 * Converts a LEADTOOLS TWAIN capability into a data-contract object with JSON-named members that a
 * web service can send. The constructor that takes a capability first creates all four container
 * objects. It then reads the capability's container type and fills only the matching container, so
 * the other three stay at their empty defaults. Every item value becomes a string: frames are
 * serialized to JSON with JavaScriptSerializer, and other values use ToString. Item, capability
 * and container types are sent as their integer enum values, so a receiver must read itemType and
 * containerType to know how to parse the strings.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web.Script.Serialization;
using Leadtools;
using Leadtools.Codecs;
using Leadtools.ImageProcessing;
using Leadtools.Twain;
using System.Runtime.Serialization;

namespace Leadtools.Services.Twain.Internal
{
   #region InternalTwainCapability
   [DataContract(Name="TwainCapability")]
   public class InternalTwainCapability
   {
      /// <summary>
      /// Leaves every container empty but non-null, so none of the five members is null when the
      /// object is serialized.
      /// </summary>
      public InternalTwainCapability()
      {
         Information = new TwainCapabilityBase();
         OneValue = new TwainOneValueCapability();
         Array = new TwainArrayCapability();
         Range = new TwainRangeCapability();
         Enumeration = new TwainEnumerationCapability();
      }

      /// <summary>
      /// The containers must exist before PopulateDataMembers runs, because the populate methods
      /// write into them and would otherwise throw a NullReferenceException.
      /// </summary>
      public InternalTwainCapability(Leadtools.Twain.TwainCapability twnCap)
      {
         Information = new TwainCapabilityBase();
         OneValue = new TwainOneValueCapability();
         Array = new TwainArrayCapability();
         Range = new TwainRangeCapability();
         Enumeration = new TwainEnumerationCapability();

         PopulateDataMembers(twnCap);
      }

      /// <summary>
      /// Holds the capability and container types; containerType tells a reader which of the four
      /// containers below carries data.
      /// </summary>
      [DataMember(Name = "information")]
      public TwainCapabilityBase Information
      {
         get;
         set;
      }

      [DataMember(Name = "oneValue")]
      public TwainOneValueCapability OneValue
      {
         get;
         set;
      }

      [DataMember(Name = "enumeration")]
      public TwainEnumerationCapability Enumeration
      {
         get;
         set;
      }

      [DataMember(Name = "array")]
      public TwainArrayCapability Array
      {
         get;
         set;
      }

      [DataMember(Name = "range")]
      public TwainRangeCapability Range
      {
         get;
         set;
      }

      /// <summary>
      /// Copies the two type codes, then dispatches on the container type. An unrecognised
      /// container type leaves all four containers at their defaults, with only Information set.
      /// </summary>
      private void PopulateDataMembers(Leadtools.Twain.TwainCapability twnCap)
      {
         Information.CapabilityType = (int)twnCap.Information.Type;
         Information.ContainerType = (int)twnCap.Information.ContainerType;

         switch (twnCap.Information.ContainerType)
         {
            case TwainContainerType.OneValue:
               PopulateOneValueDataMember(twnCap.OneValueCapability);
               break;
            case TwainContainerType.Range:
               PopulateRangeDataMember(twnCap.RangeCapability);
               break;
            case TwainContainerType.Array:
               PopulateArrayDataMember(twnCap.ArrayCapability);
               break;
            case TwainContainerType.Enumeration:
               PopulateEnumerationDataMember(twnCap.EnumerationCapability);
               break;
            default:
               break;
         }
      }

      /// <summary>
      /// The range item values are typed as object here, so each bound, the step and the current
      /// and default values are stored as their ToString text.
      /// </summary>
      private void PopulateRangeDataMember(Leadtools.Twain.TwainRangeCapability twainRangeCapability)
      {
         Range.ItemType = (int)twainRangeCapability.ItemType;
         Range.CurrentValue = twainRangeCapability.CurrentValue.ToString();
         Range.DefaultValue = twainRangeCapability.DefaultValue.ToString();
         Range.StepSize = twainRangeCapability.StepSize.ToString();
         Range.MaximumValue = twainRangeCapability.MaximumValue.ToString();
         Range.MinimumValue = twainRangeCapability.MinimumValue.ToString();
      }

      /// <summary>
      /// Only a frame becomes a JSON object string; any other item type is stored as its ToString
      /// text. On the way back in, Utils.ConvertStringToCapabilityItemType parses these strings by
      /// item type.
      /// </summary>
      private void PopulateOneValueDataMember(Leadtools.Twain.TwainOneValueCapability twainOneValueCapability)
      {
         OneValue.ItemType = (int)twainOneValueCapability.ItemType;
         
         if (twainOneValueCapability.ItemType != TwainItemType.Frame)
         {
            OneValue.Value = twainOneValueCapability.Value.ToString();
         }
         else
         {
            JavaScriptSerializer jss = new JavaScriptSerializer();
            TwainFrame value = (TwainFrame)twainOneValueCapability.Value;
            OneValue.Value = jss.Serialize(value);
         }
      }

      /// <summary>
      /// The indexes are copied as given, and items are appended in source order, so CurrentIndex
      /// and DefaultIndex still point at the same positions in Values. For example, with Count 3
      /// and CurrentIndex 1, the current item is Values[1]. A Count of 0 leaves Values empty.
      /// </summary>
      private void PopulateEnumerationDataMember(Leadtools.Twain.TwainEnumerationCapability twainEnumerationCapability)
      {
         Enumeration.ItemType = (int)twainEnumerationCapability.ItemType;
         Enumeration.CurrentIndex = twainEnumerationCapability.CurrentIndex;
         Enumeration.DefaultIndex = twainEnumerationCapability.DefaultIndex;

         for (int i = 0; i < twainEnumerationCapability.Count; i++)
         {
            if (twainEnumerationCapability.ItemType != TwainItemType.Frame)
            {
               Enumeration.Values.Add(twainEnumerationCapability.GetValue(i).ToString());
            }
            else
            {
               JavaScriptSerializer jss = new JavaScriptSerializer();
               TwainFrame value = (TwainFrame)twainEnumerationCapability.GetValue(i);
               Enumeration.Values.Add(jss.Serialize(value));
            }
         }
      }

      private void PopulateArrayDataMember(Leadtools.Twain.TwainArrayCapability twainArrayCapability)
      {
         // Appends items in source order; an array with Count 0 leaves Values as an empty list.
         Array.ItemType = (int)twainArrayCapability.ItemType;

         // As in enumeration and one-value, frames are sent as JSON.
         for (int i = 0; i < twainArrayCapability.Count; i++)
         {
            if (twainArrayCapability.ItemType != TwainItemType.Frame)
            {
               Array.Values.Add(twainArrayCapability.GetValue(i).ToString());
            }
            else
            {
               JavaScriptSerializer jss = new JavaScriptSerializer();
               TwainFrame value = (TwainFrame)twainArrayCapability.GetValue(i);
               Array.Values.Add(jss.Serialize(value));
            }
         }
      }
   }
   #endregion

   #region TwainArrayCapability
   /// <summary>
   /// Array container: Values starts as an empty list, so the populate code can append to it
   /// without a null check.
   /// </summary>
   [DataContract]
   public class TwainArrayCapability
   {
      public TwainArrayCapability()
      {
         Values = new List<string>();
      }

      [DataMember(Name = "itemType")]
      public int ItemType { get; set; }

      [DataMember(Name = "values")]
      public List<string> Values { get; set; }
   }
   #endregion

   #region TwainEnumerationCapability
   /// <summary>
   /// Enumeration container; CurrentIndex and DefaultIndex are positions into Values, not values
   /// themselves.
   /// </summary>
   [DataContract]
   public class TwainEnumerationCapability
   {
      public TwainEnumerationCapability()
      {
         Values = new List<string>();
      }

      [DataMember(Name = "itemType")]
      public int ItemType { get; set; }

      [DataMember(Name = "currentIndex")]
      public int CurrentIndex { get; set; }

      [DataMember(Name = "defaultIndex")]
      public int DefaultIndex { get; set; }

      [DataMember(Name = "values")]
      public List<string> Values { get; set; }
   }
   #endregion

   #region TwainOneValueCapability
   /// <summary>
   /// One-value container; Value stays null until it is populated, because no constructor sets it.
   /// </summary>
   [DataContract]
   public class TwainOneValueCapability
   {
      [DataMember(Name = "itemType")]
      public int ItemType
      {
         get;
         set;
      }
      [DataMember(Name = "value")]
      public string Value
      {
         get;
         set;
      }
   }
   #endregion

   #region TwainRangeCapability
   /// <summary>
   /// Range container; every bound and the step are text produced by ToString of the capability's
   /// values.
   /// </summary>
   [DataContract]
   public class TwainRangeCapability
   {
      [DataMember(Name = "itemType")]
      public int ItemType
      {
         get;
         set;
      }

      [DataMember(Name = "currentValue")]
      public string CurrentValue
      {
         get;
         set;
      }

      [DataMember(Name = "defaultValue")]
      public string DefaultValue
      {
         get;
         set;
      }

      [DataMember(Name = "maximumValue")]
      public string MaximumValue
      {
         get;
         set;
      }

      [DataMember(Name = "minimumValue")]
      public string MinimumValue
      {
         get;
         set;
      }

      [DataMember(Name = "stepSize")]
      public string StepSize
      {
         get;
         set;
      }
   }
   #endregion

   #region TwainCapabilityBase
   /// <summary>
   /// Capability and container types stored as integers cast from the LEADTOOLS enums.
   /// </summary>
   [DataContract]
   public class TwainCapabilityBase
   {
      [DataMember(Name = "capabilityType")]
      public int CapabilityType { get; set; }

      [DataMember(Name = "containerType")]
      public int ContainerType { get; set; }
   }
   #endregion
}
