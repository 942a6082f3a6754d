/*
 * Defines inspection recipe settings and a helper that writes numbers as digit text. Named
 * settings live in keyed dictionaries whose entries each carry a per-culture table of display
 * names, and the dictionaries turn their keys into display names for the current UI language. The
 * setting types cover colour tolerances, an ordered cylinder list, grid-based defect search, and
 * HR defect filtering with matrix and secondary sub-recipes. Most setters pass the incoming value
 * through AuxMath.LimitValue with fixed bounds. The HR erosion and dilation setters also signal
 * inspection deactivation unless a deserialization flag is set, so that flag has to be raised
 * before properties are assigned during loading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Xml.Serialization;
using JalbeNix.Serialization.Xml;

namespace Brilato.Core
{
    /// <summary>
    /// Display-name table keyed by two-letter language code; StringDictionary stores keys in lower
    /// case, so lookups with the lower-cased culture name match regardless of how a key was added.
    /// </summary>
    public class nqLocalization : System.Collections.Specialized.StringDictionary
    {
    }

    /// <summary>
    /// Common base of every named setting: holds the localization table, the switch that enables
    /// it, and a change flag.
    /// </summary>
    public class nqBaseInspectionSetting
    {
        private bool mLocalizable = true;
        public bool Localizable
        {
            get { return mLocalizable; }
            set { mLocalizable = value; }
        }


        private nqLocalization mLocalization = new nqLocalization();
        public nqLocalization Localization
        {
            // When Localizable is false this returns null even though the stored table is kept, so
            // callers must check Localizable before touching Localization, as the name lookup
            // below does.
            get { return mLocalizable ? mLocalization : null; }
            set { mLocalization = value; }
        }

        protected bool mChanged = false;

        /// <summary>
        /// Reports the protected mChanged flag, which starts false.
        /// </summary>
        public bool IsChanged()
        {
            return mChanged;
        }
    }

    /// <summary>
    /// Dictionary of named settings keyed by an internal name; the localization methods map each
    /// key to a display name for the current UI language.
    /// </summary>
    public class nqBaseInspectionSettings<T> : System.Collections.Generic.Dictionary<string, T> where T : nqBaseInspectionSetting 
    {

        #region Intercept dictionary add for easier use


        /// <summary>
        /// Typed Add for the settings dictionary.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void Add(string key, T value)
        {
            // Dictionary semantics apply: a duplicate key throws ArgumentException and a null key
            // throws ArgumentNullException.
            base.Add(key, value);
        }

        /// <summary>
        /// This override is necessary for deserialization.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void Add(object key, object value)
        {
            // A key that is not a string or a value that is not a T makes the cast throw
            // InvalidCastException before anything is added.
            Add((string)key, (T)value);
        }

        #endregion

        #region Localization
        

        /// <summary>
        /// Builds key-to-display-name pairs for this dictionary, trying the current UI language,
        /// then "en", then the key itself. Example: with UI culture de-DE, an entry holding only
        /// "en"="Ring" shows "Ring". An entry with no de or en name shows its key.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> GetLocalizedKeyNamesAsDictionaryBase()
        {
            System.Collections.Generic.Dictionary<string, string> res = new System.Collections.Generic.Dictionary<string, string>();

            // TwoLetterISOLanguageName drops the region, so de-DE and de-AT both look up "de".
            string culture = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
            foreach (var item in this)
            {
                if (item.Value.Localizable)
                {
                    string localizedName;
                    if (item.Value.Localization.ContainsKey(culture))
                        localizedName = item.Value.Localization[culture];
                    else if (item.Value.Localization.ContainsKey("en"))
                        localizedName = item.Value.Localization["en"];
                    else
                    {
                        localizedName = item.Key;
                        // Side effect: the key is stored as the English name, so later calls find
                        // it under "en" and return the same text.
                        item.Value.Localization.Add("en", item.Key);
                    }

                    res.Add(item.Key, localizedName);
                }
                else
                {
                    // Non-localizable settings show their raw key, and their null Localization is
                    // never read.
                    res.Add(item.Key, item.Key);
                }
            }
            return res;
        }

        /// <summary>
        /// Static twin of the method above for any sequence of pairs, such as a LINQ filter over a
        /// settings dictionary. The rules and the write-back of a missing "en" entry are the same.
        /// A key repeated in the sequence makes res.Add throw ArgumentException.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> GetLocalizedKeyNamesAsDictionaryBase(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string,T>> linq)
        {
            System.Collections.Generic.Dictionary<string, string> res = new System.Collections.Generic.Dictionary<string, string>();

            string culture = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
            foreach (var item in linq)
            {
                if (item.Value.Localizable)
                {
                    string localizedName;
                    if (item.Value.Localization.ContainsKey(culture))
                        localizedName = item.Value.Localization[culture];
                    else if (item.Value.Localization.ContainsKey("en"))
                        localizedName = item.Value.Localization["en"];
                    else
                    {
                        localizedName = item.Key;
                        item.Value.Localization.Add("en", item.Key);
                    }

                    res.Add(item.Key, localizedName);
                }
                else
                {
                    res.Add(item.Key, item.Key);
                }
            }
            return res;
        }

        /// <summary>
        /// Wraps each key/display-name pair in an nqLocalizedDictionaryEntry&lt;string&gt;, in the
        /// order the intermediate dictionary enumerates them, and returns them as a plain object
        /// array.
        /// </summary>
        private object[] GetLocalizedKeyNames()
        {
            System.Collections.Generic.Dictionary<string, string> item1 = this.GetLocalizedKeyNamesAsDictionaryBase();
            object[] items2 = new object[item1.Count];

            int i = 0;
            foreach (var kvp in item1)
            {
                items2[i] = new nqLocalizedDictionaryEntry<string>(kvp);
                i++;
            }
            return items2;
        }

        /// <summary>
        /// This method returns a Dictionary where the display value is localized.
        /// </summary>
        /// <returns></returns>
        public System.Collections.Generic.Dictionary<string, string> GetLocalizedKeyNamesRange()
        {
            // The returned dictionary is built fresh on each call, so changes to it do not affect
            // the settings.
            System.Collections.Generic.Dictionary<string, string> item1 = this.GetLocalizedKeyNamesAsDictionaryBase();
            return item1;
        }

        /// <summary>
        /// This method returns a Dictionary where the display value is localized.
        /// </summary>
        /// <returns></returns>
        public static System.Collections.Generic.Dictionary<string, string> GetLocalizedKeyNamesRange(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, T>> linq)
        {
            // Works on any filtered subset, for example only the entries whose value passes a
            // predicate, without building a new settings dictionary.
            System.Collections.Generic.Dictionary<string, string> item1 = GetLocalizedKeyNamesAsDictionaryBase(linq);
            return item1;
        }

        #endregion
    }




    /// <summary>
    /// Named colour settings keyed by recipe name.
    /// </summary>
    public class nqColorInspectionSettings : nqBaseInspectionSettings<nqColorInspectionSetting>
    {

    }

    /// <summary>
    /// Per-channel colour tolerances, each defaulting to 0.05.
    /// </summary>
    public class nqColorInspectionSetting : nqBaseInspectionSetting
    {
        /// <summary>
        /// Has no backing field of its own; it always returns the red tolerance, so setting
        /// ColorToleranceRed changes it too.
        /// </summary>
        public double ColorToleranceGray
        {
            get { return ColorToleranceRed; }
        }

        private double mColorToleranceRed = 0.05;
        public double ColorToleranceRed
        {
            get { return mColorToleranceRed; }
            set { mColorToleranceRed = value; }
        }



        private double mColorToleranceGreen = 0.05;
        public double ColorToleranceGreen
        {
            get { return mColorToleranceGreen; }
            set { mColorToleranceGreen = value; }
        }



        private double mColorToleranceBlue = 0.05;
        public double ColorToleranceBlue
        {
            get { return mColorToleranceBlue; }
            set { mColorToleranceBlue = value; }
        }
    }



    /// <summary>
    /// The order of the cylinders is defined by the cylinder drop.
    /// </summary>
    public class nqCylinderSettings
    {
        /// <summary>
        /// Backing list whose order is the insertion order; the sorted views below leave it
        /// untouched.
        /// </summary>
        private System.Collections.Generic.List<nqCylinderSetting> _cylinderList = new System.Collections.Generic.List<nqCylinderSetting>();

        public System.Collections.Generic.List<nqCylinderSetting> CylinderList
        {
            get { return _cylinderList; }
            // Replaces the whole list reference; the wrapper methods then work on the new list.
            set { _cylinderList = value; }
        }

        public void Add(nqCylinderSetting aSystemSettingCylinder)
        {
            _cylinderList.Add(aSystemSettingCylinder);
        }

        /// <summary>
        /// Returns the first cylinder whose Name matches exactly (ordinal, case-sensitive), or null
        /// if none does.
        /// </summary>
        public nqCylinderSetting ElementFromName(string name)
        {
            return _cylinderList.FirstOrDefault(p => p.Name == name);
        }

        public void Insert(int aIndex, string aName)
        {
            // Builds a new cylinder from the name alone; List.Insert throws
            // ArgumentOutOfRangeException unless 0 <= aIndex <= Count.
            nqCylinderSetting aSystemSettingCylinder = new nqCylinderSetting(aName);
            _cylinderList.Insert(aIndex, aSystemSettingCylinder);
        }

        public int Count
        {
            get { return _cylinderList.Count; }
        }

        public void RemoveByName(string name)
        {
            // Only the first cylinder with this name is removed; later duplicates stay.
            nqCylinderSetting cylinder =
                _cylinderList.Where(x => x.Name == name).FirstOrDefault();
            // An unknown name is ignored instead of throwing.
            if (cylinder == null)
                return;
            _cylinderList.Remove(cylinder);
        }

        /// <summary>
        /// Gives back the cylinders in the order given in the original list.
        /// </summary>
        /// <returns></returns>
        public nqCylinderSetting[] ToArray()
        {
            return _cylinderList.ToArray();
        }

        public nqCylinderSetting[] ToSortedArray()
        {
            // OrderBy is a stable sort, so cylinders with equal UserEnteredLength_mm keep their
            // list order; the result is a new array.
            return _cylinderList.OrderBy(x => x.UserEnteredLength_mm).ToArray();
        }

        public System.Collections.Generic.List<nqCylinderSetting> ToSortedList()
        {
            // Same ordering as ToSortedArray, returned as a new list that can be changed without
            // affecting CylinderList.
            return _cylinderList.OrderBy(x => x.UserEnteredLength_mm).ToList();
        }
    }

    /// <summary>
    /// This recipe class applies for batch (Rings, Matrix, Sleeve etc.) and zone inspection.
    /// </summary>

    public class nqDefectInspectionSettings : nqBaseInspectionSettings<nqDefectInspectionSetting>
    {

    }


    /// <summary>
    /// Grid-based defect search settings. The search window is a square of (2r+1) cells per side,
    /// and DefectsInRadius is bounded by the number of cells in that window.
    /// </summary>
    public class nqDefectInspectionSetting : nqBaseInspectionSetting
    {
        private int mGridX = 7;
        public int GridX
        {
            get { return mGridX; }
            // Bounds 1 and 32 are handed to LimitValue; the default grid is 7 by 7.
            set { mGridX = AuxiliaryFunctions.AuxMath.LimitValue(value, 1, 32); }
        }

        private int mGridY = 7;
        public int GridY
        {
            get { return mGridY; }
            set { mGridY = AuxiliaryFunctions.AuxMath.LimitValue(value, 1, 32); }
        }

        /// <summary>
        /// Input in mm
        /// </summary>
        /// <remarks>allowed values: 0-2</remarks>
        private int mSearchRadius = 1;
        public int SearchRadius
        {
            get { return mSearchRadius; }
            set
            {
                // After the radius changes, the stored DefectsInRadius is re-checked against the
                // new window size, so lowering the radius can lower it too.
                mSearchRadius = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, 2);
                CheckAndSetDefectsInRadius(mDefectsInRadius);
            }
        }

        /// <summary>
        /// make sure that DefectsInRadius won't be greater then the number of iterations defined by the radius.
        /// </summary>
        /// <param name="aValue"></param>
        void CheckAndSetDefectsInRadius(int aValue)
        {
            // Cell count of the search window: r=0 gives 1, r=1 gives 3*3=9, r=2 gives 5*5=25.
            int iterationsInRadius = (2 * mSearchRadius + 1) * (2 * mSearchRadius + 1);
            // Example: with radius 1 the upper bound is 9, so the default of 4 passes; after
            // SearchRadius is set to 0 the upper bound becomes 1.
            mDefectsInRadius = AuxiliaryFunctions.AuxMath.LimitValue(aValue, 1, iterationsInRadius);
        }

        /// <summary>
        /// Set directly by the initializer, so the default 4 does not go through the radius check.
        /// </summary>
        private int mDefectsInRadius = 4;
        /// <summary>
        /// Property will be exposed in UI via bindings
        /// </summary>
        [Bindable(true)]
        public int DefectsInRadius
        {
            get { return mDefectsInRadius; }
            // Writes go through the radius check, so a value larger than the current window allows
            // never stays as given.
            set{ CheckAndSetDefectsInRadius(value);}
        }
    }


    /// <summary>
    /// Writes the decimal digits of a long into fixed-size byte or char buffers.
    /// </summary>
    public static class nqFixedStringExtensions
    {
        /// <summary>
        /// ASCII digit codes indexed by digit value, so bytes[d] is the digit d as a byte.
        /// </summary>
        static byte[] bytes = new byte[] { (byte)'0', (byte)'1', (byte)'2', (byte)'3', (byte)'4', (byte)'5', (byte)'6', (byte)'7', (byte)'8', (byte)'9' };
        static char[] chars = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

        /// <summary>
        /// Writes val as ASCII digits into longBuffer, rejecting values of 10^Length or more.
        /// Example with Length 3 and val 42: maxval is 100; the first loop writes byte 0 at index
        /// 2; the digit loop then writes '2' at index 1 and '4' at index 0, giving "42" followed by
        /// a 0 byte.
        /// </summary>
        static void ConvertLongByte(long val, byte[] longBuffer)
        {
            long maxval = (long)Math.Pow(10, longBuffer.Length - 1);
            if (val >= (maxval * 10)) { throw new ArgumentException("Value will not fit in output buffer"); }
            
            int pos = 1;
            // Writes one numeric 0 byte, not the digit '0', for each power of ten above val,
            // filling from the end of the buffer. For val 0 every position gets 0 and no digit is
            // written.
            for (long ctr = maxval; ctr > val; ctr /= 10)
            {
                longBuffer[longBuffer.Length - pos] = 0;
                pos++;
            }

            while (val > 0)
            {
                longBuffer[longBuffer.Length - pos] = bytes[val % 10];
                val /= 10;
                pos++;
            }
        }

        /// <summary>
        /// Writes val as a '\0'-terminated char string starting at index 0. The digit count is
        /// taken first so the digits can be written right to left: for 42, len is 2, '2' goes to
        /// index 1, '4' to index 0, and '\0' to index 2. For zero or a negative value, len and pos
        /// stay 0 and the result is an empty string.
        /// </summary>
        static unsafe void ConvertLong(long val, char* longBuffer, int longBuffer_Length)
        {
            double dblMaxVal = Math.Pow(10, longBuffer_Length - 1);
            long maxval;
            // With the 200-char length used below, 10^199 exceeds long.MaxValue, so maxval becomes
            // 922337203685477580 and values from 9223372036854775800 up are rejected.
            if (dblMaxVal >= long.MaxValue)
                maxval = long.MaxValue / 10;
            else
                maxval = (long)dblMaxVal;

            //maxval would cause an overflow for long.Max bits
            //because 10 * int64.MaxValue (for example) would be equal to -10 and represents value 0xF6
            if (val >= (maxval * 10)) { throw new ArgumentException("Value will not fit in output buffer"); }

            int pos = 0;
            longBuffer[pos] = '\0';

            int len = 0;
            for (long rest = val; rest > 0; rest /= 10)
                len++;

            while (val > 0)
            {
                // len - pos - 1 walks from the last digit position back to index 0 while val loses
                // its lowest digit each pass.
                longBuffer[len - pos - 1] = chars[val % 10];
                val /= 10;
                pos++;
            }
            
            longBuffer[pos] = '\0';
        }

        static unsafe void ConvertLong(long val, nqFixedString aString)
        {
            // Uses a fixed capacity of 200 chars for the string's buffer, so the capacity check
            // above takes its clamped branch.
            ConvertLong(val, aString.str, 200);
        }

        /// <summary>
        /// Extension entry point: aString.FromLong(n) overwrites the string's contents with the
        /// digits of n, and throws ArgumentException when n is too large for the capacity check.
        /// </summary>
        public static void FromLong(this nqFixedString aString, long aValue)
        {
            ConvertLong(aValue, aString);
        }
    }


    /// <summary>
    /// Named HR defect settings keyed by recipe name.
    /// </summary>
    public class nqHRDefectInspectionSettings : nqBaseInspectionSettings<nqHRDefectInspectionSetting>
    {

    }

    /// <summary>
    /// HR defect filter settings with morphology sizes and two nested sub-recipes.
    /// ICustomDeserializable exposes the flag that suppresses the deactivation signal during
    /// loading.
    /// </summary>
    public class nqHRDefectInspectionSetting : nqBaseInspectionSetting, JalbeNix.Serialization.Xml.ICustomDeserializable, TubeContracts.Configuration.IHRDefectInspectionRecipe
    {
        /// <summary>
        /// During deserialization, default event handlers would be (de)activated.
        /// </summary>
        bool isDeserializing;
        /// <summary>
        /// Explicit implementation, so the flag can be set or read only through an
        /// ICustomDeserializable reference, not through the class itself.
        /// </summary>
        bool JalbeNix.Serialization.Xml.ICustomDeserializable.IsDeserializing { get => isDeserializing; set => isDeserializing = value; }

        private int mMinWidth = 0;
        [Description("Minimum width of defect.")]
        public int MinWidth
        {
            get { return mMinWidth; }
            // Only negative values are out of bounds here; 0 is the default and also part of the
            // unset test in CheckAndSetDefaultValues.
            set { mMinWidth = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, int.MaxValue); }
        }

        private int mMinHeight = 0;
        [Description("Minimum height of defect.")]
        public int MinHeight
        {
            get { return mMinHeight; }
            set { mMinHeight = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, int.MaxValue); }
        }

        private int mNumberOfBlobFilterThreads = 1;
        public int NumberOfBlobFilterThreads
        {
            get => mNumberOfBlobFilterThreads;
            // Thread count bounds are 1 to 50, default 1.
            set => mNumberOfBlobFilterThreads = AuxiliaryFunctions.AuxMath.LimitValue(value, 1, 50);
        }

        private int splashLength = 8;
        [Description("Minimum length of splashes in y direction.")]
        public int SplashLength
        {
            get { return splashLength; }
            set { splashLength = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, int.MaxValue); }
        }

        /// <summary>
        /// Default int.MaxValue; SetRecipeDefaultValues never assigns it, so it keeps whatever
        /// value it already has.
        /// </summary>
        private int splashLengthX = int.MaxValue;
        [Description("Minimum length of splashes in x direction.")]
        public int SplashLengthX
        {
            get { return splashLengthX; }
            set { splashLengthX = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, int.MaxValue); }
        }

        private bool mCoupledFiltering = false;
        [Description("Should be filter parameter used together or not.")]
        public bool CoupledFiltering
        {
            get { return mCoupledFiltering; }
            set { mCoupledFiltering = value; }
        }

        private int minDensityInPercent = 0;
        [Description("Minimum density of defect in percent. (= area of defect pixels / area of bounding rectangle)")]
        public int MinDensityInPercent
        {
            get { return minDensityInPercent; }
            // Bounded 0 to 100 because it is a ratio of defect pixel area to bounding-rectangle
            // area expressed in percent.
            set { minDensityInPercent = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, 100); }
        }

        private int mSnowLoops = 1;
        [Description("Number of loops for \"snow shrink\" process step.")]
        public int SnowLoops
        {
            get { return mSnowLoops; }
            // Snow shrink needs at least one loop (1 to 3); the open step below allows 0.
            set { mSnowLoops = AuxiliaryFunctions.AuxMath.LimitValue(value, 1, 3); }
        }

        private int mSnowNeighbourhood = 4;
        [Description("Neighbourhood parameter for \"snow shrink\" process step.")]
        public int SnowNeighbourhood
        {
            get { return mSnowNeighbourhood; }
            // Neighbourhood bounds are 1 to 8.
            set { mSnowNeighbourhood = AuxiliaryFunctions.AuxMath.LimitValue(value, 1, 8); }
        }

        private int mOpenLoops = 1;
        [Description("Number of loops for \"open\" process step")]
        public int OpenLoops
        {
            get { return mOpenLoops; }
            set { mOpenLoops = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, 3); }
        }

        private int mOpenNeighbourhood = 4;
        [Description("Neighbourhood parameter for \"open\" process step")]
        public int OpenNeighbourhood
        {
            get { return mOpenNeighbourhood; }
            set { mOpenNeighbourhood = AuxiliaryFunctions.AuxMath.LimitValue(value, 1, 8); }
        }

        private int mReferenceImageErosionSize = 2;
        [Description("Erosion size for reference image.")]
        public int ReferenceImageErosionSize
        {
            get { return mReferenceImageErosionSize; }
            set 
            {
                // All four erosion and dilation sizes share the 0 to 2 bounds and default 2.
                mReferenceImageErosionSize = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, 2);

                // Changing a morphology size outside deserialization calls
                // RaiseDeactivateInspectionEvent(false); while loading, the flag skips the call so
                // restoring a recipe sends no signal.
                if (!isDeserializing)
                    GD.SystemProvider.RaiseDeactivateInspectionEvent(false);
            }
        }

        private int mReferenceImageDilationSize = 2;
        [Description("Dilation size for reference image.")]
        public int ReferenceImageDilationSize
        {
            get { return mReferenceImageDilationSize; }
            set 
            {
                mReferenceImageDilationSize = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, 2);

                // Same guard as the reference erosion setter.
                if (!isDeserializing)
                    GD.SystemProvider.RaiseDeactivateInspectionEvent(false);
            }
        }

        private int mLiveImageErosionSize = 2;
        [Description("Erosion size for live image.")]
        public int LiveImageErosionSize
        {
            get { return mLiveImageErosionSize; }
            set 
            {
                mLiveImageErosionSize = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, 2);

                // Same guard as the reference erosion setter.
                if (!isDeserializing)
                    GD.SystemProvider.RaiseDeactivateInspectionEvent(false);
            }
        }

        private int mLiveImageDilationSize = 2;
        [Description("Dilation size for live image.")]
        public int LiveImageDilationSize
        {
            get { return mLiveImageDilationSize; }
            set 
            {
                mLiveImageDilationSize = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, 2);

                // Same guard as the reference erosion setter.
                if (!isDeserializing)
                    GD.SystemProvider.RaiseDeactivateInspectionEvent(false);
            }
        }

        /// <summary>
        /// Sets default values depending on the chosen recipeKey.
        /// Values do not match the defaults defined in the constructor!!!
        /// </summary>
        /// <param name="recipeKey">Small, Medium or Large</param>
        public void SetRecipeDefaultValues(string recipeKey)
        {
            // Keys are matched case-sensitively in upper case; any other string, null included,
            // matches no case and leaves every value unchanged.
            switch (recipeKey)
            {
                case "SMALL":
                    // A chained assignment passes the literal 4 along, so all three receive 4 and
                    // none of them re-reads another property.
                    SplashLength = MinHeight = MinWidth = 4;
                    MinDensityInPercent = 70;
                    break;
                case "MEDIUM":
                    SplashLength = MinHeight = MinWidth = 8;
                    MinDensityInPercent = 70;
                    break;
                case "LARGE":
                    SplashLength = MinHeight = MinWidth = 12;
                    MinDensityInPercent = 50;
                    break;
            }
        }

        /// <summary>
        /// Checks if all values for a specific recipe are set relate to sensitivity. If true, then it sets default values depending on specific recipe.
        /// </summary>
        /// <param name="recipe"></param>
        /// <param name="recipeKey"></param>
        public static void CheckAndSetDefaultValues(TubeContracts.Configuration.IHRDefectInspectionRecipe recipe, string recipeKey)
        {
            // All three being 0 matches the field initializers, so a never-configured recipe gets
            // size defaults. A recipe with any of them nonzero keeps its values, and SplashLength
            // is not checked at all.
            if (recipe.MinWidth == 0 && recipe.MinHeight == 0 && recipe.MinDensityInPercent == 0)
            {
                // Dispatches through the interface, so the same check serves the main setting and
                // its matrix and secondary sub-recipes, each with its own default table.
                recipe.SetRecipeDefaultValues(recipeKey);
            }
        }

        /// <summary>
        /// Readonly fixes the reference only; the sub-recipe's properties stay writable and are
        /// created together with the parent.
        /// </summary>
        public readonly nqHRDefectInspectionSettingMatrix MatrixSettings = new nqHRDefectInspectionSettingMatrix();
        public readonly nqHRDefectInspectionSettingSecondary SecondarySettings = new nqHRDefectInspectionSettingSecondary();
    }

    /// <summary>
    /// Matrix sub-recipe with the same bounded size and density filters as the main HR setting but
    /// no morphology or loop settings.
    /// </summary>
    public class nqHRDefectInspectionSettingMatrix : TubeContracts.Configuration.IHRDefectInspectionRecipe
    {
        private int mMinWidth = 0;
        [Description("Minimum width of defect.")]
        public int MinWidth
        {
            get { return mMinWidth; }
            set { mMinWidth = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, int.MaxValue); }
        }

        private int mMinHeight = 0;
        [Description("Minimum height of defect.")]
        public int MinHeight
        {
            get { return mMinHeight; }
            set { mMinHeight = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, int.MaxValue); }
        }

        private int splashLength = 8;
        [Description("Minimum length of splashes in y direction.")]
        public int SplashLength
        {
            get { return splashLength; }
            set { splashLength = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, int.MaxValue); }
        }

        private int splashLengthX = int.MaxValue;
        [Description("Minimum length of splashes in x direction.")]
        public int SplashLengthX
        {
            get { return splashLengthX; }
            set { splashLengthX = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, int.MaxValue); }
        }

        private int minDensityInPercent = 0;
        [Description("Minimum density of defect in percent. (= area of defect pixels / area of bounding rectangle)")]
        public int MinDensityInPercent
        {
            get { return minDensityInPercent; }
            set { minDensityInPercent = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, 100); }
        }

        /// <summary>
        /// Matrix defaults are twice the main setting's sizes: 8, 16 and 24. Density is 70 for
        /// SMALL and 50 for MEDIUM and LARGE, and other keys change nothing.
        /// </summary>
        public void SetRecipeDefaultValues(string recipeKey)
        {
            switch (recipeKey)
            {
                case "SMALL":
                    SplashLength = MinHeight = MinWidth = 8;
                    MinDensityInPercent = 70;
                    break;
                case "MEDIUM":
                    SplashLength = MinHeight = MinWidth = 16;
                    MinDensityInPercent = 50;
                    break;
                case "LARGE":
                    SplashLength = MinHeight = MinWidth = 24;
                    MinDensityInPercent = 50;
                    break;
            }
        }
    }

    /// <summary>
    /// Secondary sub-recipe with the same filters and bounds as the matrix one.
    /// </summary>
    public class nqHRDefectInspectionSettingSecondary : TubeContracts.Configuration.IHRDefectInspectionRecipe
    {

        private int mMinWidth = 0;
        [Description("Minimum width of defect.")]
        public int MinWidth
        {
            get { return mMinWidth; }
            set { mMinWidth = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, int.MaxValue); }
        }

        private int mMinHeight = 0;
        [Description("Minimum height of defect.")]
        public int MinHeight
        {
            get { return mMinHeight; }
            set { mMinHeight = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, int.MaxValue); }
        }

        private int splashLength = 8;
        [Description("Minimum length of splashes in y direction.")]
        public int SplashLength
        {
            get { return splashLength; }
            set { splashLength = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, int.MaxValue); }
        }

        private int splashLengthX = int.MaxValue;
        [Description("Minimum length of splashes in x direction.")]
        public int SplashLengthX
        {
            get { return splashLengthX; }
            set { splashLengthX = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, int.MaxValue); }
        }

        private int minDensityInPercent = 0;
        [Description("Minimum density of defect in percent. (= area of defect pixels / area of bounding rectangle)")]
        public int MinDensityInPercent
        {
            get { return minDensityInPercent; }
            set { minDensityInPercent = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, 100); }
        }

        /// <summary>
        /// Same size and density table as the main HR setting: 4/8/12 with 70/70/50.
        /// </summary>
        public void SetRecipeDefaultValues(string recipeKey)
        {
            switch (recipeKey)
            {
                case "SMALL":
                    SplashLength = MinHeight = MinWidth = 4;
                    MinDensityInPercent = 70;
                    break;
                case "MEDIUM":
                    SplashLength = MinHeight = MinWidth = 8;
                    MinDensityInPercent = 70;
                    break;
                case "LARGE":
                    SplashLength = MinHeight = MinWidth = 12;
                    MinDensityInPercent = 50;
                    break;
            }
        }
    }

    /// <summary>
    /// Has no members of its own.
    /// </summary>
    public class nqHRDefectInspectionZoneRecipe
    {
    }
}
