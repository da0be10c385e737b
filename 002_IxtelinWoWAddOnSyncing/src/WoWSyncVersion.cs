/*
 * Represents a four-part version number (major.minor.build.revision) that can be parsed from a
 * dotted string, incremented with carry, compared, and written as text to a ".ver" file under the
 * WoW install path. Equality operators rest on a field-by-field match, while the ordering
 * operators rest on Compare, which orders versions from major down to revision.
 */
using System;
using System.IO;
using System.Text;

namespace Ixtelin.WoWAddOnSyncing
{
    [Serializable]
    public class WoWSyncVersion
    {       public int major{get;set;}
        public int minor {get;set;}
        public int build {get;set;}
        public int revision {get;set;}


        public WoWSyncVersion(int m1, int m2, int b, int r){major=m1; minor=m2; build=b; revision=r;}
        public WoWSyncVersion(string vString)
        {
            // All fields start at zero, so any part that is missing or not numeric stays 0.
            major=minor=build=revision=0;
            // A string with fewer than four parts, e.g. "3.1", sets major 3 and minor 1; indexing
            // values[2] then throws, and the empty catch leaves build and revision at 0. A null
            // string leaves all four fields at 0.
            try{
                string[]values = vString.Split('.');
                int temp;
                if(int.TryParse(values[0], out temp))
                    major=temp;
                if(int.TryParse(values[1], out temp))
                    minor=temp;
                if(int.TryParse(values[2], out temp))
                    build=temp;
                if(int.TryParse(values[3], out temp))
                    revision=temp;
            }
            catch{}
        }

		public override string ToString()
		{
			return String.Format("{0}.{1}.{2}.{3}",major,minor,build,revision);
		}
		public void bump()
		{
			if(revision<9999)
			{
				revision++;
				return;
			}
			if(build<9999)
			{
				revision=0;
				build++;
				return;
			}
			if(minor<9999)
			{
				revision=0;
				build=0;
				minor++;
				return;
			}
			revision=0;
			build=0;
			minor=0;
			major++;
		}
        /// <summary>
        /// Joins the install path, relativePath and ".ver" with no separator added, then stores
        /// ToString() as UTF-8 bytes; any exception is turned into a false result instead of
        /// propagating.
        /// </summary>
        public bool Write(string relativePath)
        {
            bool success = false;
            try
            {
                string filePath = WoWUtilities.GetWoWInstallPath() + relativePath + ".ver";
                File.WriteAllBytes(filePath, Encoding.UTF8.GetBytes(ToString()));
                success = true;
            }
            catch (Exception)
            {
                success = false;
            }
            return success;
        }

        public static bool operator <(WoWSyncVersion lhs, WoWSyncVersion rhs)
        {
            return lhs.Compare(rhs) < 0;
        }

        public static bool operator ==(WoWSyncVersion lhs, WoWSyncVersion rhs)
        {
            // If both are null, or both are same instance, return true.
            if (System.Object.ReferenceEquals(lhs, rhs))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)lhs == null) || ((object)rhs == null))
            {
                return false;
            }

            // Return true if the fields match:
            return lhs.major == rhs.major && lhs.minor == rhs.minor && lhs.build == rhs.build && lhs.revision == rhs.revision;
        }

        public static bool operator >(WoWSyncVersion lhs, WoWSyncVersion rhs)
        {
            return (lhs != rhs) && !(lhs < rhs);
        }

        public static bool operator <=(WoWSyncVersion lhs, WoWSyncVersion rhs)
        {
            return !(lhs > rhs);
        }

        public static bool operator >=(WoWSyncVersion lhs, WoWSyncVersion rhs)
        {
            return !(lhs < rhs);
        }

        public static bool operator !=(WoWSyncVersion lhs, WoWSyncVersion rhs)
        {
            return !(lhs == rhs);
        }

        public override bool Equals(object obj)
        {
            // Any object that is not a WoWSyncVersion becomes null here, so it compares unequal to
            // this instance.
            WoWSyncVersion otherVer = obj as WoWSyncVersion;
            return this == otherVer;
        }
        public override int GetHashCode()
        {
            // Mixes the same four fields that == checks, so equal versions get equal hashes.
            return ((major * 397 ^ minor) * 397 ^ build) * 397 ^ revision;
        }
        /// <summary>
        /// Returns negative, zero or positive by comparing fields from major down, stopping at the
        /// first one that differs; a null argument ranks below any version, giving 1.
        /// </summary>
        public int Compare(WoWSyncVersion anotherVersion)
        {
            if (null == anotherVersion) return 1;

            int result;
            result = this.major.CompareTo(anotherVersion.major);
            if (result == 0)
            {
                result = this.minor.CompareTo(anotherVersion.minor);
                if (result == 0)
                {
                    result = this.build.CompareTo(anotherVersion.build);
                    if (result == 0)
                        result = this.revision.CompareTo(anotherVersion.revision);
                }
            }
            return result;
        }
	}
}
