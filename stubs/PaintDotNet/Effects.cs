// Stand-in for Paint.NET's plugin API (Effects, PropertySystem, IndirectUI): Paste Alpha's base class with the
// entry points that the host calls, its settings and bounds, and what it asks its dialog to show.
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace PaintDotNet.Effects
{
    public enum EffectFlags
    {
        Configurable = 1,
    }

    public class EffectOptions
    {
        public EffectFlags Flags { get; set; }
    }

    public class EffectEnvironmentParameters
    {
        public Surface SourceSurface { get; set; }

        public Rectangle SelectionBounds { get; set; }
    }

    public class RenderArgs
    {
        public RenderArgs(Surface surface)
        {
            Surface = surface;
        }

        public Surface Surface { get; }
    }

    public class PropertyBasedEffectConfigToken : PropertyCollection
    {
        public PropertyBasedEffectConfigToken(PropertyCollection properties)
            : base(properties)
        {
        }

        public T GetProperty<T>(object propertyName) where T : Property
        {
            return (T)this[propertyName];
        }
    }

    public abstract class PropertyBasedEffect : IDisposable
    {
        protected PropertyBasedEffect(string name, Image image, string subMenuName, EffectOptions options)
        {
            Name = name;
            Image = image;
            SubMenuName = subMenuName;
            Options = options;
        }

        public string Name { get; }

        public Image Image { get; }

        public string SubMenuName { get; }

        public EffectOptions Options { get; }

        public IServiceProvider Services { get; set; }

        public EffectEnvironmentParameters EnvironmentParameters { get; set; }

        public bool IsCancelRequested { get; private set; }

        protected RenderArgs DstArgs { get; private set; }

        protected RenderArgs SrcArgs { get; private set; }

        public PropertyCollection CreatePropertyCollection()
        {
            return OnCreatePropertyCollection();
        }

        public ControlInfo CreateConfigUI(PropertyCollection props)
        {
            return OnCreateConfigUI(props);
        }

        public PropertyCollection CreateWindowProperties()
        {
            PropertyCollection props = new PropertyCollection(new[]
            {
                new Property(ControlInfoPropertyNames.WindowTitle, Name),
                new Property(ControlInfoPropertyNames.WindowHelpContentType, WindowHelpContentType.None),
                new Property(ControlInfoPropertyNames.WindowHelpContent, string.Empty),
            });
            OnCustomizeConfigUIWindowProperties(props);
            return props;
        }

        public void SetRenderInfo(PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            DstArgs = dstArgs;
            SrcArgs = srcArgs;
            OnSetRenderInfo(token, dstArgs, srcArgs);
        }

        /// <summary>
        /// This stub calls OnRender once, on the calling thread, with every rectangle; Paint.NET
        /// instead spreads the rectangles over several OnRender calls on worker threads.
        /// </summary>
        public void Render(Rectangle[] rois)
        {
            OnRender(rois, 0, rois.Length);
        }

        public void SignalCancelRequest()
        {
            IsCancelRequested = true;
        }

        public void Dispose()
        {
            OnDispose(true);
        }

        protected abstract PropertyCollection OnCreatePropertyCollection();

        protected abstract ControlInfo OnCreateConfigUI(PropertyCollection props);

        protected static ControlInfo CreateDefaultConfigUI(PropertyCollection props)
        {
            return new ControlInfo(props);
        }

        protected virtual void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
        }

        protected virtual void OnSetRenderInfo(PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs)
        {
        }

        protected abstract void OnRender(Rectangle[] rois, int startIndex, int length);

        protected virtual void OnDispose(bool disposing)
        {
        }
    }
}

namespace PaintDotNet.PropertySystem
{
    public class Property
    {
        private object value;

        public Property(object name, object defaultValue)
        {
            Name = name.ToString();
            value = defaultValue;
        }

        public string Name { get; }

        public object MinValue { get; protected set; }

        public object MaxValue { get; protected set; }

        public object Value
        {
            get
            {
                return value;
            }
            set
            {
                if (!IsValid(value))
                {
                    throw new ArgumentOutOfRangeException(Name, value, null);
                }

                this.value = value;
            }
        }

        protected virtual bool IsValid(object newValue)
        {
            return true;
        }
    }

    public class Property<T> : Property
    {
        public Property(object name, T defaultValue)
            : base(name, defaultValue)
        {
        }

        public new T Value
        {
            get
            {
                return (T)base.Value;
            }
        }
    }

    public class BooleanProperty : Property<bool>
    {
        public BooleanProperty(object name, bool defaultValue)
            : base(name, defaultValue)
        {
        }
    }

    public class DoubleProperty : Property<double>
    {
        public DoubleProperty(object name, double defaultValue, double minValue, double maxValue)
            : base(name, defaultValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        protected override bool IsValid(object newValue)
        {
            return (double)newValue >= (double)MinValue && (double)newValue <= (double)MaxValue;
        }
    }

    public class DoubleVectorProperty : Property<Pair<double, double>>
    {
        public DoubleVectorProperty(object name, Pair<double, double> defaultValue, Pair<double, double> minValues, Pair<double, double> maxValues)
            : base(name, defaultValue)
        {
            MinValue = minValues;
            MaxValue = maxValues;
        }

        protected override bool IsValid(object newValue)
        {
            Pair<double, double> value = (Pair<double, double>)newValue, min = (Pair<double, double>)MinValue, max = (Pair<double, double>)MaxValue;
            return value.First >= min.First && value.First <= max.First && value.Second >= min.Second && value.Second <= max.Second;
        }
    }

    public class StaticListChoiceProperty : Property
    {
        /// <summary>
        /// The readOnly argument is ignored in this stub, so the value can still be set; in
        /// Paint.NET it makes the property read-only.
        /// </summary>
        public StaticListChoiceProperty(object name, object[] valueChoices, int defaultChoiceIndex, bool readOnly)
            : base(name, valueChoices[defaultChoiceIndex])
        {
            ValueChoices = valueChoices;
        }

        public object[] ValueChoices { get; }

        public static StaticListChoiceProperty CreateForEnum<TEnum>(object name, TEnum defaultValue, bool readOnly)
            where TEnum : struct
        {
            Array values = Enum.GetValues(typeof(TEnum));
            object[] choices = new object[values.Length];
            values.CopyTo(choices, 0);
            return new StaticListChoiceProperty(name, choices, Array.IndexOf(choices, defaultValue), readOnly);
        }

        protected override bool IsValid(object newValue)
        {
            return Array.IndexOf(ValueChoices, newValue) >= 0;
        }
    }

    public class PropertyCollection : List<Property>
    {
        public PropertyCollection(IEnumerable<Property> properties)
            : base(properties)
        {
        }

        public Property this[object propertyName]
        {
            get
            {
                return Find(property => property.Name == propertyName.ToString()) ?? throw new KeyNotFoundException(propertyName.ToString());
            }
        }
    }
}

namespace PaintDotNet.IndirectUI
{
    public enum ControlInfoPropertyNames
    {
        DisplayName,
        Description,
        DecimalPlaces,
        SliderSmallChange,
        SliderLargeChange,
        UpDownIncrement,
        SliderSmallChangeX,
        SliderLargeChangeX,
        UpDownIncrementX,
        SliderSmallChangeY,
        SliderLargeChangeY,
        UpDownIncrementY,
        StaticImageUnderlay,
        WindowTitle,
        WindowHelpContentType,
        WindowHelpContent,
    }

    public enum WindowHelpContentType
    {
        None,
        CustomViaCallback,
    }

    public class ImageResource
    {
        public Image Image { get; private set; }

        public static ImageResource FromImage(Image image)
        {
            return new ImageResource { Image = image };
        }
    }

    public class PropertyControlInfo
    {
        private readonly Dictionary<object, string> valueDisplayNames = new Dictionary<object, string>();

        public PropertyControlInfo(Property property)
        {
            Property = property;
        }

        public Property Property { get; }

        public Dictionary<ControlInfoPropertyNames, object> ControlProperties { get; } = new Dictionary<ControlInfoPropertyNames, object>();

        public void SetValueDisplayName(object value, string displayName)
        {
            valueDisplayNames[value] = displayName;
        }

        public string GetValueDisplayName(object value)
        {
            return valueDisplayNames.TryGetValue(value, out string displayName) ? displayName : value.ToString();
        }
    }

    public class ControlInfo
    {
        public ControlInfo(PropertyCollection props)
        {
            foreach (Property property in props)
            {
                Controls.Add(new PropertyControlInfo(property));
            }
        }

        public List<PropertyControlInfo> Controls { get; } = new List<PropertyControlInfo>();

        public PropertyControlInfo FindControlForPropertyName(object propertyName)
        {
            return Controls.Find(control => control.Property.Name == propertyName.ToString());
        }

        public void SetPropertyControlValue(object propertyName, ControlInfoPropertyNames controlPropertyName, object value)
        {
            FindControlForPropertyName(propertyName).ControlProperties[controlPropertyName] = value;
        }
    }
}
