/*
 * Records when something last changed and how many times. Update stamps the local time and
 * increments the counter; two instances are equal only when both values match.
 */
using System;

namespace PELTELOR.ElreVia.ObjectManager
{
	class LastChange
	{
		private int _nModCount;

		internal DateTime Time
		{
			get { return _dtTime; }
		}

		internal int ModCount
		{
			get { return _nModCount; }
		}

		internal void Update()
		{
			_dtTime       = DateTime.Now;
			_nModCount ++;
		}

		public override bool Equals(object obj)
		{
			LastChange b = obj as LastChange;
			
			return    b != null
				   && Time     == b.Time
				   && ModCount == b.ModCount;
		}

		public override int GetHashCode()
		{
			return _dtTime.GetHashCode() ^ _nModCount.GetHashCode();
		}

		/// <summary>
		/// MinValue stands for "never updated".
		/// </summary>
		private DateTime _dtTime = DateTime.MinValue;
	}
}
