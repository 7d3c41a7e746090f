/*
 * Reads and writes two XML files. One is a fixed list of known programs, services and DLL hosts
 * kept in the application's startup folder. The other is a per-user file in the company folder
 * under application data, holding splash-screen preferences and user-added entries.
 * LoadKnownPrograms fills the caller's list from the fixed file and then calls AddCustomPrograms,
 * so user entries always follow system ones. SetSplashOnStart and UpdateKnown load the per-user
 * file, edit it in memory, save it to a temporary file and move that over the original; when the
 * file is missing they build a new document under a ProgramSleuth root. The readers swallow every
 * exception, so a malformed file gives a default value or a partly filled list.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace BravaLor.Sleuth
{
	/// <summary>
	/// Every member that does work is static and uses the file and element names declared at the
	/// end of the class.
	/// </summary>
	public class XmlHandler
	{
		public XmlHandler()
		{
		}

		/// <summary>
		/// Determines if the user wants the splash screen to appear on start up or not.
		/// </summary>
		static public bool ShowSplashOnStart()
		{
			// The splash screen shows by default when the file is missing or unreadable, or when
			// no attribute exists for the running version.
			bool showSplash = true;

			// The same per-user path is built again in SetSplashOnStart, AddCustomPrograms and
			// UpdateKnown, so all four methods use one file.
			string appFolder = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				_company);

			string dataFile = Path.Combine(appFolder, XmlHandler._customData);

			if( File.Exists(dataFile) )
			{
				try
				{
					XmlTextReader reader = new XmlTextReader(dataFile);
					// With XmlResolver set to null, the reader does not fetch external DTDs or
					// entities while it parses.
					reader.XmlResolver = null;
					XmlDocument doc = new XmlDocument();
					try
					{
						doc.Load(reader);
					}
					finally
					{
						// The reader is closed even when parsing throws, so the file handle is
						// released before the outer catch swallows the error.
						reader.Close();
					}

					// Load the splash nodes and read the settings based on the version.
					XmlNodeList nodeList = doc.GetElementsByTagName("SplashSettings");
					// If there are several SplashSettings elements, the last one that has a
					// matching attribute decides the result.
					foreach(XmlNode node in nodeList )
					{
						XmlNamedNodeMap nnm = node.Attributes;
						XmlNode item = nnm.GetNamedItem("Show" + Application.ProductVersion);
						if( item != null )
						{
							// bool.Parse accepts True or False in any case; any other text throws,
							// and the catch keeps the value found so far.
							showSplash = bool.Parse(item.Value);
						}
					}
				}
				catch
				{
				}
			}

			return showSplash;

		}

		/// <summary>
		/// Stores the splash preference for the running version. It edits only the first
		/// SplashSettings element, or builds the whole file when none exists.
		/// </summary>
		static public void SetSplashOnStart(bool show)
		{
			string nodeVersion = "Show" + Application.ProductVersion;

			string appFolder = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				_company);

			string dataFile = Path.Combine(appFolder, XmlHandler._customData);
			
			if( File.Exists(dataFile) )
			{
				XmlDocument doc = new XmlDocument();
				// This Load is not inside a try, so a malformed existing file throws to the caller
				// rather than being ignored.
				doc.XmlResolver = null;
				doc.Load(dataFile);

				XmlElement root = doc.DocumentElement;

				XmlNodeList nodeList = doc.GetElementsByTagName("SplashSettings");
				if( nodeList.Count > 0 )
				{
					XmlElement node = (XmlElement)nodeList[0];
					XmlNamedNodeMap nnm = node.Attributes;

					// If the node is already there, just change the value, otherwise add
					// the attribute and set its value.
					XmlNode item = nnm.GetNamedItem(nodeVersion);
					if( item != null )
					{
						// bool.ToString writes True or False, which ShowSplashOnStart reads back
						// with bool.Parse.
						item.Value = show.ToString();
					}
					else
					{
						node.SetAttribute(nodeVersion, show.ToString());
					}
				}
				else
				{
					XmlElement newNode = doc.CreateElement("SplashSettings");
					// The new element goes after the root's existing children, such as any
					// user-entry containers.
					root.AppendChild(newNode);
					newNode.SetAttribute(nodeVersion, show.ToString());
				}

				try
				{
					// Save to a temporary file to prevent a totally corrupt file in case
					// something goes wrong.

					string nameTmp = Path.GetTempFileName();
					// If saving, deleting or moving fails, the error is swallowed and the change
					// is lost. If the delete succeeds but the move fails, the next call finds no
					// file and rebuilds it.
					doc.Save(nameTmp);

					File.Delete(dataFile);
					File.Move(nameTmp, dataFile);
				}
				catch
				{
				}
			}
			else
			{
				// Doesn't exist, i.e. user deleted it? Just re-write the whole file.
				XmlDocument doc = new XmlDocument();

				XmlNode dec = doc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
				doc.AppendChild(dec);

				// The root records the version that created the file, but none of the readers here
				// check it.
				XmlElement root = doc.CreateElement("ProgramSleuth");
				root.SetAttribute("Version", Application.ProductVersion);
				doc.AppendChild(root);

				// Add the splash screen settings

				XmlElement splashNode = doc.CreateElement("SplashSettings");
				root.AppendChild(splashNode);
				splashNode.SetAttribute(nodeVersion, show.ToString());

				// On first run the company folder may not exist, and Save would throw without it.
				// This Save is not inside a try either.
				if(!Directory.Exists(appFolder) )
				{
					Directory.CreateDirectory(appFolder);
				}

				doc.Save(dataFile);
			}
		}

		#region Load and Save

		/// <summary>
		/// Appends entries from the fixed data file to knownTypes without clearing it first.
		/// searchURL is set from the last SearchURL element that has a Value attribute and stays
		/// unchanged if there is none.
		/// </summary>
		static public void LoadKnownPrograms(ref ArrayList knownTypes, ref string searchURL)
		{
			string dataFile = Path.Combine(
				Application.StartupPath,
				XmlHandler._systemData);

			// When the fixed file is missing nothing is loaded, and the user's custom entries are
			// skipped as well.
			if( File.Exists(dataFile) )
			{
				try
				{
					XmlTextReader reader = new XmlTextReader(dataFile);
					reader.XmlResolver = null;
					XmlDocument doc = new XmlDocument();
					try
					{
						doc.Load(reader);
					}
					finally
					{
						reader.Close();
					}
	
					// Search URL
					XmlNodeList nodeList = doc.GetElementsByTagName("SearchURL");
					foreach(XmlNode node in nodeList )
					{
						XmlNamedNodeMap nnm = node.Attributes;
						XmlNode item = nnm.GetNamedItem("Value");
						if( item != null )
						{
							searchURL = item.Value;
						}
					}

					// Programs
					nodeList = doc.GetElementsByTagName("KnownPrograms");
					// Only direct children named Program are read; the name test skips every other
					// child node.
					foreach(XmlNode node in nodeList )
					{
						XmlNodeList children = node.ChildNodes;
						foreach(XmlNode child in children)
						{
							if( child.Name == XmlHandler._programNode )
							{
								XmlNamedNodeMap nnm = child.Attributes;
								XmlNode name = nnm.GetNamedItem("Name");
								if( name != null )
								{
									// Name is the only required attribute. Entries without it are
									// skipped, and each optional attribute left out keeps the
									// KnownSystemType default.
									KnownSystemType known = new KnownSystemType(name.Value);
									known.KnownType = KnownTypeEnum.Program;

									XmlNode description = nnm.GetNamedItem("Description");
									if( description != null )
									{
										known.Description = description.Value;
									}

									XmlNode location = nnm.GetNamedItem("Location");
									if( location != null )
									{
										// Enum.Parse here is case-sensitive and throws on an
										// unknown name. That aborts the rest of the load,
										// including the user entries, but keeps the entries
										// already added.
										known.LocationType = (KnownSystemType.LocationEnum)Enum.Parse(typeof(KnownSystemType.LocationEnum),location.Value);
									}

									XmlNode locExt = nnm.GetNamedItem("LocExt");
									if( locExt != null )
									{
										known.LocationExt = locExt.Value;
									}

									XmlNode showOnDefault = nnm.GetNamedItem("ShowOnDefault");
									if( showOnDefault != null )
									{
										known.ShowOnDefault = bool.Parse(showOnDefault.Value);
									}

									knownTypes.Add(known);
								}
							}
						}
					}

					// Services
					nodeList = doc.GetElementsByTagName("KnownServices");
					// Services and DLL hosts use the same attribute mapping. Only the container
					// name, the child element name and the KnownType differ.
					foreach(XmlNode node in nodeList )
					{
						XmlNodeList children = node.ChildNodes;
						foreach(XmlNode child in children)
						{
							if( child.Name == XmlHandler._serviceNode )
							{
								XmlNamedNodeMap nnm = child.Attributes;
								XmlNode name = nnm.GetNamedItem("Name");
								if( name != null )
								{
									KnownSystemType known = new KnownSystemType(name.Value);
									known.KnownType = KnownTypeEnum.Service;

									XmlNode description = nnm.GetNamedItem("Description");
									if( description != null )
									{
										known.Description = description.Value;
									}

									XmlNode location = nnm.GetNamedItem("Location");
									if( location != null )
									{
										known.LocationType = (KnownSystemType.LocationEnum)Enum.Parse(typeof(KnownSystemType.LocationEnum),location.Value);
									}

									XmlNode locExt = nnm.GetNamedItem("LocExt");
									if( locExt != null )
									{
										known.LocationExt = locExt.Value;
									}

									XmlNode showOnDefault = nnm.GetNamedItem("ShowOnDefault");
									if( showOnDefault != null )
									{
										known.ShowOnDefault = bool.Parse(showOnDefault.Value);
									}

									knownTypes.Add(known);
								}
							}
						}
					}

					// DLL Host
					nodeList = doc.GetElementsByTagName("KnownDllHosts");
					foreach(XmlNode node in nodeList )
					{
						XmlNodeList children = node.ChildNodes;
						foreach(XmlNode child in children)
						{
							if( child.Name == XmlHandler._DLLHostNode )
							{
								XmlNamedNodeMap nnm = child.Attributes;
								XmlNode name = nnm.GetNamedItem("Name");
								if( name != null )
								{
									KnownSystemType known = new KnownSystemType(name.Value);
									known.KnownType = KnownTypeEnum.DLLHost;

									XmlNode description = nnm.GetNamedItem("Description");
									if( description != null )
									{
										known.Description = description.Value;
									}

									XmlNode location = nnm.GetNamedItem("Location");
									if( location != null )
									{
										known.LocationType = (KnownSystemType.LocationEnum)Enum.Parse(typeof(KnownSystemType.LocationEnum),location.Value);
									}

									XmlNode locExt = nnm.GetNamedItem("LocExt");
									if( locExt != null )
									{
										known.LocationExt = locExt.Value;
									}

									XmlNode showOnDefault = nnm.GetNamedItem("ShowOnDefault");
									if( showOnDefault != null )
									{
										known.ShowOnDefault = bool.Parse(showOnDefault.Value);
									}

									knownTypes.Add(known);
								}
							}
						}
					}

					// User entries are added only after every system section has loaded without an
					// exception.
					XmlHandler.AddCustomPrograms(ref knownTypes);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Reads the per-user file and appends the children of its three user containers with
		/// UserAdded set, using the same attribute mapping as LoadKnownPrograms. Any failure is
		/// swallowed, and entries added before it are kept.
		/// </summary>
		static public void AddCustomPrograms(ref ArrayList knownTypes)
		{
			try
			{
				string appFolder = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
					_company);

				string dataFile = Path.Combine(appFolder, XmlHandler._customData);

				if( File.Exists(dataFile) )
				{
					XmlTextReader reader = new XmlTextReader(dataFile);
					reader.XmlResolver = null;
					XmlDocument doc = new XmlDocument();
					try
					{
						doc.Load(reader);
					}
					finally
					{
						reader.Close();
					}

					// Known user added Programs
					XmlNodeList nodeList = doc.GetElementsByTagName(XmlHandler._userProgramsNode);
					foreach(XmlNode node in nodeList )
					{
						XmlNodeList children = node.ChildNodes;
						foreach(XmlNode child in children)
						{
							if( child.Name == XmlHandler._programNode )
							{
								XmlNamedNodeMap nnm = child.Attributes;
								XmlNode name = nnm.GetNamedItem("Name");
								if( name != null )
								{
									KnownSystemType known = new KnownSystemType(name.Value);
									known.KnownType = KnownTypeEnum.Program;
									// The UserAdded attribute that AppendNewNode writes is not
									// read back; the flag comes only from which container the
									// entry was found in.
									known.UserAdded = true;

									XmlNode description = nnm.GetNamedItem("Description");
									if( description != null )
									{
										known.Description = description.Value;
									}

									XmlNode location = nnm.GetNamedItem("Location");
									if( location != null )
									{
										known.LocationType = (KnownSystemType.LocationEnum)Enum.Parse(typeof(KnownSystemType.LocationEnum),location.Value);
									}

									XmlNode locExt = nnm.GetNamedItem("LocExt");
									if( locExt != null )
									{
										known.LocationExt = locExt.Value;
									}

									XmlNode showOnDefault = nnm.GetNamedItem("ShowOnDefault");
									if( showOnDefault != null )
									{
										known.ShowOnDefault = bool.Parse(showOnDefault.Value);
									}

									knownTypes.Add(known);
								}
							}
						}
					}

					// Known user added Services
					nodeList = doc.GetElementsByTagName(XmlHandler._userServicesNode);
					foreach(XmlNode node in nodeList )
					{
						XmlNodeList children = node.ChildNodes;
						foreach(XmlNode child in children)
						{
							if( child.Name == XmlHandler._serviceNode )
							{
								XmlNamedNodeMap nnm = child.Attributes;
								XmlNode name = nnm.GetNamedItem("Name");
								if( name != null )
								{
									KnownSystemType known = new KnownSystemType(name.Value);
									known.KnownType = KnownTypeEnum.Service;
									known.UserAdded = true;

									XmlNode description = nnm.GetNamedItem("Description");
									if( description != null )
									{
										known.Description = description.Value;
									}

									XmlNode location = nnm.GetNamedItem("Location");
									if( location != null )
									{
										known.LocationType = (KnownSystemType.LocationEnum)Enum.Parse(typeof(KnownSystemType.LocationEnum),location.Value);
									}

									XmlNode locExt = nnm.GetNamedItem("LocExt");
									if( locExt != null )
									{
										known.LocationExt = locExt.Value;
									}

									XmlNode showOnDefault = nnm.GetNamedItem("ShowOnDefault");
									if( showOnDefault != null )
									{
										known.ShowOnDefault = bool.Parse(showOnDefault.Value);
									}

									knownTypes.Add(known);
								}
							}
						}
					}

					// Known user added DLL Hosts
					nodeList = doc.GetElementsByTagName(XmlHandler._userDLLHostNode);
					foreach(XmlNode node in nodeList )
					{
						XmlNodeList children = node.ChildNodes;
						foreach(XmlNode child in children)
						{
							// DLL host entries use the element name DllHost both in the fixed file
							// and inside UserKnownDLLHosts.
							if( child.Name == XmlHandler._DLLHostNode )
							{
								XmlNamedNodeMap nnm = child.Attributes;
								XmlNode name = nnm.GetNamedItem("Name");
								if( name != null )
								{
									KnownSystemType known = new KnownSystemType(name.Value);
									known.KnownType = KnownTypeEnum.DLLHost;
									known.UserAdded = true;

									XmlNode description = nnm.GetNamedItem("Description");
									if( description != null )
									{
										known.Description = description.Value;
									}

									XmlNode location = nnm.GetNamedItem("Location");
									if( location != null )
									{
										known.LocationType = (KnownSystemType.LocationEnum)Enum.Parse(typeof(KnownSystemType.LocationEnum),location.Value);
									}

									XmlNode locExt = nnm.GetNamedItem("LocExt");
									if( locExt != null )
									{
										known.LocationExt = locExt.Value;
									}

									XmlNode showOnDefault = nnm.GetNamedItem("ShowOnDefault");
									if( showOnDefault != null )
									{
										known.ShowOnDefault = bool.Parse(showOnDefault.Value);
									}

									knownTypes.Add(known);
								}
							}
						}
					}

				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Writes one entry as a child of typeNode. Description and LocExt are left out when empty,
		/// so the loaders keep their defaults. Location is always written as the enum name, which
		/// Enum.Parse reads back.
		/// </summary>
		static void AppendNewNode(XmlDocument xmlDoc, XmlElement typeNode, string nodeName, KnownSystemType known)
		{
			XmlElement newNode = xmlDoc.CreateElement(nodeName);
			newNode.SetAttribute("Name", known.Name);
			if( known.Description.Length > 0 )
			{
				newNode.SetAttribute("Description", known.Description);
			}

			newNode.SetAttribute("Location", known.LocationType.ToString());
			
			if( known.LocationExt.Length > 0 )
			{
				newNode.SetAttribute("LocExt", known.LocationExt);
			}

			newNode.SetAttribute("ShowOnDefault", known.ShowOnDefault.ToString());
			newNode.SetAttribute("UserAdded", known.UserAdded.ToString());
			
			typeNode.AppendChild(newNode);

		}

		/// <summary>
		/// Maps an entry kind to its user container element and child element name. An unmapped
		/// value gives two empty strings, which the missing-file branch of UpdateKnown checks for.
		/// </summary>
		static void GetTypeNodeNames(KnownTypeEnum type, out string typeName, out string nodeName)
		{
			switch( type )
			{
				case KnownTypeEnum.Program:
					typeName = XmlHandler._userProgramsNode;
					nodeName = XmlHandler._programNode;
					break;
				case KnownTypeEnum.Service:
					typeName = XmlHandler._userServicesNode;
					nodeName = XmlHandler._serviceNode;
					break;
				case KnownTypeEnum.DLLHost:
					typeName = XmlHandler._userDLLHostNode;
					nodeName = XmlHandler._DLLHostNode;
					break;
				default:
					typeName = "";
					nodeName ="";
					break;
			}
		}
		
		/// <summary>
		/// Replaces or adds one user entry. The first child of the first matching container whose
		/// Name equals known.Name is removed, and a new element built from known is appended, so an
		/// updated entry moves to the end.
		/// </summary>
		static public void UpdateKnown(KnownSystemType known)
		{
			string appFolder = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				_company);

			string dataFile = Path.Combine(appFolder, XmlHandler._customData);

			if( File.Exists(dataFile) )
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(dataFile);

				XmlElement root = doc.DocumentElement;

				string ourNode; 
				string ourType;
				GetTypeNodeNames( known.KnownType, out ourType, out ourNode );

				XmlNodeList nodeList = doc.GetElementsByTagName(ourType);
				if( nodeList.Count > 0 )
				{
					// Only the first container element is searched and written; any later
					// container with the same name is left alone.
					XmlNodeList children = nodeList[0].ChildNodes;
					foreach(XmlNode child in children)
					{
						if( child.Name == ourNode )
						{
							XmlNamedNodeMap nnm = child.Attributes;
							XmlNode name = nnm.GetNamedItem("Name");
							// Only delete matching.
							if( name != null && known.Name == name.Value )
							{
								nodeList[0].RemoveChild(child);
								// Stopping at the first match removes at most one entry and ends
								// the loop over a child list that has just changed. When nothing
								// matches, the append below adds the entry as new.
								break;
							}
						}
					}

					// Now add in the replacement node.
					AppendNewNode(doc, (XmlElement)nodeList[0], ourNode, known);
				}
				else
				{
					XmlElement newNode = doc.CreateElement(ourType);
					root.AppendChild(newNode);

					AppendNewNode(doc, newNode, ourNode, known);
				}

				// Save our xml file in a temporary file and then delete and move it.

				try
				{
					string nameTmp = Path.GetTempFileName();
					doc.Save(nameTmp);

					File.Delete(dataFile);
					File.Move(nameTmp, dataFile);
				}
				catch
				{
					// Unlike in SetSplashOnStart, a failed save is shown to the user here; either
					// way the in-memory change is discarded.
					MessageBox.Show(
						"Unable to add new program to hidden list.\n\n" + 
						"This is most likely because the a file is locked or in use.",
						"Error Adding to Hidden List",
						MessageBoxButtons.OK,
						MessageBoxIcon.Error );
				}
			}
			else
			{
				// Doesn't exist, i.e. user deleted it? Just re-write the whole file.
				XmlDocument doc = new XmlDocument();

				XmlNode dec = doc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
				doc.AppendChild(dec);

				XmlElement root = doc.CreateElement("ProgramSleuth");
				root.SetAttribute("Version", Application.ProductVersion);
				doc.AppendChild(root);

				string ourNode, ourType;
				GetTypeNodeNames( known.KnownType, out ourType, out ourNode );

				// If the kind maps to no container, no file is created at all.
				if( ourType.Length > 0 )
				{
					XmlElement newNode = doc.CreateElement(ourType);
					root.AppendChild(newNode);

					AppendNewNode(doc, newNode, ourNode, known);

					if(!Directory.Exists(appFolder) )
					{
						Directory.CreateDirectory(appFolder);
					}

					doc.Save(dataFile);
				}
			}
		}

		#endregion

		/// <summary>
		/// The fixed file is looked up next to the executable, the per-user file in the company
		/// folder under application data.
		/// </summary>
		static string _systemData = "ProgSleuthData.xml";	// Never Updates
		static string _customData = "ProgSleuthPrograms.xml";	// Never Updates; per user
		static string _company = "BravaLor";
		static string _programNode = "Program";
		static string _serviceNode = "Service";
		static string _DLLHostNode = "DllHost";
		/// <summary>
		/// Containers for user entries in the per-user file. The fixed file uses KnownPrograms,
		/// KnownServices and KnownDllHosts instead, written as literals in LoadKnownPrograms.
		/// </summary>
		static string _userProgramsNode = "UserKnownPrograms";
		static string _userServicesNode = "UserKnownServices";
		static string _userDLLHostNode = "UserKnownDLLHosts";
	}
}
