using System.ComponentModel;
using System.Resources;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System;

namespace Calbevex.BELVIZA.Utilities
{
    /// <summary>
    /// Resolves resource strings by id for this assembly; the lookup table is found by reflection,
    /// not by a fixed resource name.
    /// </summary>
    class SR
    {
        private static ResourceManager ResourceManager;

        /// <summary>
        /// The first type whose full name ends in "Strings" wins; if there are several, the choice
        /// depends on GetTypes order.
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
            // Thrown from a static constructor, so every later use of SR fails with a
            // TypeInitializationException.
            throw new Exception("No Resource found with Strings");
        }

        public static string GetString(string stringID)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            // Uses the calling thread's UI culture, so results can differ between threads.
            string retVal = ResourceManager.GetString(stringID, culture);

            // A missing id is logged but null is still returned to the caller.
            if (string.IsNullOrEmpty(retVal))
            {
                Log.WriteError(string.Format("Missing string resource: {0}.\nAssembly: {1}.", stringID,
                    Assembly.GetExecutingAssembly().FullName));
            }
            return retVal;
        }

        /// <summary>
        /// Falls back to the input text when it is blank or has no resource, so non-null input
        /// never yields null.
        /// </summary>
        public static string GetOrReturnString(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
                string locText = ResourceManager.GetString(text, culture);
                if (!string.IsNullOrEmpty(locText))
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

        protected override String GetLocalizedString(string stringID)
        {
            // The base CategoryAttribute caches this, so the culture at first access sticks.
            return SR.GetString(stringID);
        }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    class SRDefaultValueAttribute : DefaultValueAttribute
    {
        /// <summary>
        /// Resolved once at construction; the default value may be null if the id is missing.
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
                // The flag is set before the lookup, so a missing resource is never looked up
                // again.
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
                // Once-only localization; the first reader's culture is kept.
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
                // Appends the property signature once, e.g. "... (Property: int KeyIndex)".
                if (!this.Localized)
                {
                    this.Localized = true;
                    this.DescriptionValue = SR.GetString(DescriptionValue) + " (Property: " + this.PropertyName + ")";
                }
                return base.Description;
            }
        }
    }
}
