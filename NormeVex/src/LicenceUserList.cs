/*
 * Keeps a process-wide list of login sessions persisted as XML, with every access guarded by one
 * static lock that all instances, clones included, share. LogIn adds an open session, and LogOut
 * or LogOutAll stamp logout times. Truncate drops the oldest closed sessions above MaxEntrys and
 * saves. Load rereads the file only when it is newer than the last load or save, copying the items
 * into this same object so references to Instance stay valid. A file that cannot be read is
 * renamed to a backup.
 */
using log4net;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using NormeVex.AccessRules;

namespace NormeVex
{
	public class LicenceUserList : List<LicenceUser>, ICloneable
	{
		private static readonly LicenceUserList m_instance = new LicenceUserList();
		private static readonly ILog m_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private static readonly object m_mutexThis = new object();
		private FileInfo m_file;
		private DateTime? m_instanceStateTimestampUtc;
		/// <summary>
		/// Zero or less means no limit: Truncate then returns without removing anything.
		/// </summary>
		private int m_maxEntrys;

		internal LicenceUserList()
		{
			string srvLogFileName = WuLiTools.Application.ApplicationContext.ApplicationFileNameBuilder.GetFileName("UserLog", "xml");
			m_file = new FileInfo(Path.Combine(WuLiTools.LannozoFolders.Instance.AllUsersLannozoAppApplicationData, srvLogFileName));
		}

		public static LicenceUserList Instance
		{
			get
			{
				lock (m_mutexThis)
				{
					return m_instance;
				}
			}
		}

		public string FileName
		{
			get
			{
				lock (m_mutexThis)
				{
					return m_file.FullName;
				}
			}

			set
			{
				lock (m_mutexThis)
				{
					m_file = new FileInfo(value);
				}
			}
		}

		public int MaxEntrys
		{
			get
			{
				lock (m_mutexThis)
				{
					return m_maxEntrys;
				}
			}

			set
			{
				lock (m_mutexThis)
				{
					m_maxEntrys = value;
				}
			}
		}

		public object Clone()
		{
			lock (m_mutexThis)
			{
				// This is a shallow copy: it shares the file reference and timestamp, and the
				// clone's items refer to the same LicenceUser objects, but in a list of its own.
				LicenceUserList clone = new LicenceUserList() { m_file = m_file, m_instanceStateTimestampUtc = m_instanceStateTimestampUtc, m_maxEntrys = m_maxEntrys };
				clone.AddRange(this);
				return clone;
			}
		}

		public List<LicenceUser> FindAll(SoftwareAccessRule rule)
		{
			lock (m_mutexThis)
			{
				// Users with no rule never match, and closed sessions match as well as open ones.
				return FindAll(licenceUser =>
				{
					if (licenceUser.AccessRule == null)
						return false;

					if (licenceUser.AccessRule.Equals(rule))
						return true;

					return false;
				});
			}
		}

		public LicenceUserList Load()
		{
			m_file.Refresh();

			if (m_file.Exists)
			{
				bool isInitialLoad = false;

				// The file is read only on the first load, or when it was written after the last
				// load or save; otherwise the list in memory is returned as is.
				if (m_instanceStateTimestampUtc == null)
					isInitialLoad = true;
				else if (m_file.LastWriteTimeUtc > m_instanceStateTimestampUtc)
					isInitialLoad = true;

				if (!isInitialLoad)
					return this;

				try
				{
					lock (m_mutexThis)
					{
						using (FileStream file = new FileStream(m_file.FullName, FileMode.Open))
						using (XmlReader reader = XmlReader.Create(file, new XmlReaderSettings() { XmlResolver = null }))
						{
							XmlSerializer x = new XmlSerializer(typeof(LicenceUserList));
							// The file is read into a separate list first, so a failed read throws
							// before the current items are cleared and leaves them untouched.
							LicenceUserList instance = (LicenceUserList)x.Deserialize(reader);
							file.Close();

							if (instance != null)
							{
								Clear();
								AddRange(instance);
							}

							m_file.Refresh();
							m_instanceStateTimestampUtc = DateTime.UtcNow;
						}
					}
				}
				catch (Exception ex)
				{
					m_log.Error(ex);
					// The unreadable file is moved aside, so later loads find no file, log a
					// warning and keep the list in memory.
					RenameUserListFile(m_file);
				}
			}
			else
				m_log.Warn(new FileNotFoundException("Licence user list file not found.", m_file.FullName));

			return this;
		}

		public LicenceUser LogOut(IPEndPoint ipEP)
		{
			LicenceUser user = null;
			lock (m_mutexThis)
			{
				try
				{
					// Open sessions are matched by IP string and port. With two or more matches
					// none is logged out, and with none there is nothing to log out; in both cases
					// null is returned.
					IEnumerable<LicenceUser> usersMatchingTheFollowingConditions = this.Where(licenceUser =>
																							licenceUser.PortNr == ipEP.Port &&
																							ipEP.Address.ToString() == licenceUser.IP &&
																							licenceUser.LogOutTime == DateTime.MinValue);

					if (usersMatchingTheFollowingConditions.Count() > 1)
					{
						m_log.Info("LicenceUser.LogOut: Too much clients with same IP and Portnr: " + ipEP.ToString());
					}
					else if (!usersMatchingTheFollowingConditions.Any())
					{
						m_log.Debug("LicenceUser.LogOut: No client found: " + ipEP.ToString());
					}
					else
					{
						user = usersMatchingTheFollowingConditions.Single();
						user.LogOutTime = DateTime.UtcNow;
					}

					RemoveEmptyItems();
				}
				catch (Exception ex)
				{
					m_log.Error(ex);
				}
			}
			return user;
		}

		public void LogOutAll()
		{
			lock (m_mutexThis)
			{
				try
				{
					foreach (LicenceUser user in this.Where(user => user.LogOutTime == DateTime.MinValue))
					{
						user.LogOutTime = DateTime.UtcNow;
					}
				}
				catch (Exception ex)
				{
					m_log.Error(ex);
				}
			}
		}

		public void RemoveEmptyItems()
		{
			lock (m_mutexThis)
			{
				for (int i = Count - 1; i >= 0; i--)
				{
					LicenceUser user = this[i];
					if (user == null)
					{
						Remove(user);
					}
				}
			}
		}

		public int Save()
		{
			int retVal = 0;

			lock (m_mutexThis)
			{
				try
				{
					XmlSerializer x = new XmlSerializer(typeof(LicenceUserList));
					using (FileStream s = new FileStream(m_file.FullName, FileMode.Create))
					{
						x.Serialize(s, this);
						s.Close();

						m_instanceStateTimestampUtc = DateTime.UtcNow;

						retVal = 1;
					}
				}
				catch (Exception ex)
				{
					m_log.Error(ex);
				}
			}

			return retVal;
		}

		public void Truncate()
		{
			lock (m_mutexThis)
			{
				RemoveEmptyItems();
				// MaxEntrys takes the same lock again, which Monitor allows on the thread that
				// already holds it.
				int maxEntrys = MaxEntrys;
				int startRemoveIndex = Count - 1;
				int removeNrOfLogoutedUsers = 0;

				if (maxEntrys <= 0)
				{
					return;
				}

				if (Count > maxEntrys)
				{
					LicenceUserLogOutSort logOutSort = new LicenceUserLogOutSort();
					// After sorting, open sessions come first and closed ones follow from newest
					// to oldest logout, so the oldest closed sessions sit at the end.
					Sort(logOutSort);

					// Walks back from the end while entries are closed and the index is still at
					// or past the limit. Example: 7 entries with limit 5, two open then five
					// closed: indices 6 and 5 are counted, index 4 stops the walk, and
					// RemoveRange(5, 2) leaves 5. Open sessions are never removed, so the list can
					// stay above the limit.
					for (; this[startRemoveIndex].LogOutTime != DateTime.MinValue && startRemoveIndex >= maxEntrys;
						startRemoveIndex--)
					{
						removeNrOfLogoutedUsers++;
					}

					if (0 < removeNrOfLogoutedUsers)
					{
						RemoveRange(startRemoveIndex + 1, removeNrOfLogoutedUsers);
						Save();
					}
				}
			}
		}

		/// <summary>
		/// Should be thread safe
		/// This method does not leek the instance reference itself
		/// (contrary to the command 'lock (this) { return this.SingleOrDefault(...); }'.
		/// </summary>
		internal LicenceUser FindSingleOrDefault(Func<LicenceUser, bool> predicate)
		{
			lock (m_mutexThis)
			{
				// SingleOrDefault throws when two or more items match rather than picking one.
				return this.SingleOrDefault(predicate);
			}
		}

		internal void LogIn(ServerClientDetails clientDetails, SoftwareAccessRule accessRule)
		{
			lock (m_mutexThis)
			{
				Add(new LicenceUser(clientDetails, accessRule));
			}
		}

		private static void RenameUserListFile(FileInfo file)
		{
			string destInfo = string.Empty;

			try
			{
				StringBuilder strBuild = new StringBuilder(64);
				DateTime dt = DateTime.Now;

				// The backup name is the local time as yyyy-MM-dd_HHmmss, then the file name, its
				// extension without the dot, and ".bak"; e.g. list.xml becomes <time>_list_xml.bak
				// in the same folder.
				strBuild.Append(dt.ToString("yyyy-MM-dd_HHmmss"));
				strBuild.Append('_');
				strBuild.Append(Path.GetFileNameWithoutExtension(file.FullName));
				strBuild.Append('_');
				strBuild.Append(Path.GetExtension(file.FullName).Replace(".", string.Empty));
				strBuild.Append(".bak");

				destInfo = Path.Combine(Path.GetDirectoryName(file.FullName), strBuild.ToString());
				lock (m_mutexThis)
				{
					File.Move(file.FullName, destInfo);
				}

				m_log.Info("CreateUserListBackup, dest : " + destInfo);
			}
			catch (Exception ex)
			{
				// A failed move is only logged, and Load goes on returning the list in memory.
				m_log.Error("RenameUserListFile src: " + file + " dest: " + destInfo);
				m_log.Error(ex);
			}
		}
	}
}
