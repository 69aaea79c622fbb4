/*
 * Orders sessions so that open ones (LogOutTime MinValue) come first, newest login first. Closed
 * ones follow, newest logout first, with ties broken by the newer login. Truncate relies on this
 * order to find the oldest closed sessions at the end.
 */
using System;
using System.Collections.Generic;


namespace NormeVex
{
	public class LicenceUserLogOutSort : IComparer<LicenceUser>
	{
		#region IComparer<T> Member

		public int Compare(LicenceUser a, LicenceUser b)
		{
			int returnVal;

			if ((a.LogOutTime == DateTime.MinValue) && (b.LogOutTime == DateTime.MinValue))
			{
				returnVal = ((b.LogInTime).CompareTo(a.LogInTime));
			}
			else if ((a.LogOutTime != DateTime.MinValue) && (b.LogOutTime != DateTime.MinValue))
			{
				returnVal = ((b.LogOutTime).CompareTo(a.LogOutTime));

				if (returnVal == 0)
				{
					returnVal = ((b.LogInTime).CompareTo(a.LogInTime));
				}
			}
			else if (a.LogOutTime == DateTime.MinValue)
			{
				returnVal = -1;
			}
			else
			{
				returnVal = 1;
			}

			return returnVal;
		}

		#endregion
	}
}
