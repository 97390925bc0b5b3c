/*
 * Resolves user-visible text from the assembly's string resources. SR's static constructor picks
 * the first type in the executing assembly whose full name ends with "Strings" and builds a
 * ResourceManager from it; lookups use the current thread's UI culture. The attribute classes give
 * component-model attributes resource keys instead of text and resolve them through SR. The
 * description and display-name attributes do this only the first time their text is read, after
 * which the resolved text replaces the key.
 */
using System;
using System.Reflection;
using System.Text;
using System.ComponentModel;
using System.Resources;
using System.Globalization;
using System.Threading;
using Calbevex.BELVIZA.Utilities;

namespace Calbevex.BELVIZA.Utilities
{
    class SR
    {
        private static ResourceManager ResourceManager;

        /// <summary>
        /// If no such type exists the constructor throws, which surfaces as a
        /// TypeInitializationException on the first use of SR.
        /// </summary>
        static SR()
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            foreach (Type t in currentAssembly.GetTypes())
            {
                if (t.FullName.EndsWith("Strings"))
                {
                    ResourceManager = new ResourceManager(t.FullName, currentAssembly);
                    return;
                }
            }
            throw new Exception("No Resource found with Strings");
        }

        public static string GetString(string stringID)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            string retVal = ResourceManager.GetString(stringID, culture);

            // A missing or empty resource is logged with the key and assembly name, and the null
            // or empty value is still returned to the caller.
            if (String.IsNullOrEmpty(retVal))
            {
                Log.WriteError(String.Format("Missing string resource: {0}.\nAssembly: {1}.", stringID,
                    Assembly.GetExecutingAssembly().FullName));
            }
            return retVal;
        }

        /// <summary>
        /// Treats text as a key and falls back to the text itself: with no resource named "OK",
        /// "OK" comes back unchanged; null or whitespace is returned without a lookup.
        /// </summary>
        public static string GetOrReturnString(string text)
        {
            if (!String.IsNullOrWhiteSpace(text))
            {
                CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
                string locText = ResourceManager.GetString(text, culture);
                if (!String.IsNullOrEmpty(locText))
                {
                    text = locText;
                }
            }
            return text;
        }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    class SRCategoryAttribute : CategoryAttribute
    {
        public SRCategoryAttribute(string stringID)
            : base(stringID)
        {
        }

        /// <summary>
        /// CategoryAttribute calls this override when Category is first read, so the key reaches SR
        /// only then.
        /// </summary>
        protected override String GetLocalizedString(string stringID)
        {
            return SR.GetString(stringID);
        }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    class SRDefaultValueAttribute : DefaultValueAttribute
    {
        /// <summary>
        /// Unlike the other attributes, the key is resolved once, when the attribute is
        /// constructed, with the UI culture current at that time.
        /// </summary>
        public SRDefaultValueAttribute(string stringID)
            : base(SR.GetString(stringID))
        {
        }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    class SRDescriptionAttribute : DescriptionAttribute
    {
        bool Localized;

        public SRDescriptionAttribute(string stringID)
            : base(stringID)
        {
            this.Localized = false;
        }

        public override string Description
        {
            get
            {
                // The flag makes the key resolve once; afterwards DescriptionValue holds the text,
                // so resolving again would use that text as a key.
                if (!this.Localized)
                {
                    this.Localized = true;
                    this.DescriptionValue = SR.GetString(DescriptionValue);
                }
                return base.Description;
            }
        }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    class SRDisplayNameAttribute : DisplayNameAttribute
    {
        bool Localized;

        public SRDisplayNameAttribute(string stringID)
            : base(stringID)
        {
            this.Localized = false;
        }

        public override string DisplayName
        {
            get
            {
                // Same one-time replacement as SRDescriptionAttribute, applied to the display
                // name.
                if (!this.Localized)
                {
                    this.Localized = true;
                    this.DisplayNameValue = SR.GetString(this.DisplayNameValue);
                }
                return base.DisplayName;
            }
        }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    class SRPropertyDescriptionAttribute : DescriptionAttribute
    {
        bool Localized;
        string PropertyName;

        public SRPropertyDescriptionAttribute(string stringID, string propertyName)
            : base(stringID)
        {
            this.Localized = false;
            this.PropertyName = propertyName;
        }

        public override string Description
        {
            get
            {
                if (!this.Localized)
                {
                    this.Localized = true;
                    // For key "CaptureTimeoutDesc" resolving to "T" this gives "T (Property: int
                    // CaptureTimeout)"; a missing key yields null, which concatenates as empty and
                    // leaves " (Property: int CaptureTimeout)".
                    this.DescriptionValue = SR.GetString(DescriptionValue) + " (Property: " + this.PropertyName + ")";
                }
                return base.Description;
            }
        }
    }
}
