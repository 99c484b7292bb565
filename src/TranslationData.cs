/*
 * Holds one translated string tagged with its plug-in, object id, object type, name and culture
 * code, and gives the record value equality over all six fields. Two records match only when every
 * field, including the translated value, is identical.
 */
using System;

namespace QuaveVio.DeviceManagement.Services
{
    public struct TranslationData
    {
		public string PluginName;
		public int ObjectId;
		public string ObjectType;
		public string Name;
		public string Value;
		public string CultureCode;

		public TranslationData(string pluginName, int objectId, string objectType, string cultureCode, string name, string value)
        {
			PluginName = pluginName;
			ObjectId = objectId;
			ObjectType = objectType;
			CultureCode = cultureCode;
			Name = name;
			Value = value;
        }

		public override bool Equals(Object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if (!(obj is TranslationData))
			{
				return false;
			}
			//If Id types are same, then see if value is the same.  These are not unique enough.  The value alone could be the same.
			if (((TranslationData)obj).PluginName != this.PluginName)
			{
				return false;
			}
			if (((TranslationData)obj).ObjectId != this.ObjectId)
			{
				return false;
			}
			if (((TranslationData)obj).ObjectType != this.ObjectType)
			{
				return false;
			}
			if (((TranslationData)obj).Name != this.Name)
			{
				return false;
			}
			if (((TranslationData)obj).Value != this.Value)
			{
				return false;
			}
			if (((TranslationData)obj).CultureCode != this.CultureCode)
			{
				return false;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// This operator goes through Equals, which boxes t2, so it gives the same field-by-field
		/// result as Equals.
		/// </summary>
		public static bool operator ==(TranslationData t1, TranslationData t2)
		{
			return t1.Equals(t2);
		}

		public static bool operator !=(TranslationData t1, TranslationData t2)
		{
			return !(t1 == t2);
		}

		/// <summary>
		/// The hash XORs the hash of every string field with ObjectId used directly, so records
		/// that are equal always hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return (this.PluginName ?? "").GetHashCode() ^ this.ObjectId
				^ (this.ObjectType ?? "").GetHashCode() ^ (this.Name ?? "").GetHashCode() ^ (this.Value ?? "").GetHashCode() ^ (this.CultureCode ?? "").GetHashCode();
		}
    }
}
