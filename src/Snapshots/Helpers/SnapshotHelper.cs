/*
 * Builds system snapshots as XML and packs them into an archive, and deletes the working files
 * they leave behind. CreateSnapShot starts a worker thread that fills one in-memory "snapshot"
 * element with drives, environment variables, registry, services, devices and permissions.
 * Meanwhile the external snapshot tool runs on the calling thread. A shared SnapshotSemaphor keeps
 * the permission scan from running while the tool scans the file system or registry. Once the
 * worker signals, the element is saved as UTF-16 XML and the whole working folder is zipped with
 * 7-Zip. The working folder is then deleted. The CleanUp overloads and CreatePath share the
 * snapshot{id}.xml and permission_snapshot_{id}.xml naming scheme.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.Permissions;
using BusinessLayer.Snapshots.Constants;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using BusinessLayer.Snapshots.Snapshots.ManagmentObjects;
using BusinessLayer.Utils;
using PACE.Common.Logging;
using ZetaLongPaths;
using ZetaLongPaths.Native;
using static BusinessLayer.Common.Configurations.SnapshotConfiguration;

namespace BusinessLayer.Snapshots.Snapshots.Helpers
{
	public class SnapshotHelper
	{
		/// <summary>
		/// Static set shared by every call; CreateSnapShot adds each working folder it uses, and
		/// the HashSet ignores a folder that is already present.
		/// </summary>
		private static readonly HashSet<string> absExclList = new HashSet<string>();
		/// <summary>
		/// One data-access instance used by all section builders, including those running on the
		/// worker thread.
		/// </summary>
		private static readonly IManagmentObjectDataAccess mgnObject = new ManagmentObjectDataAccess();

		public static HashSet<string> AbsExclList => absExclList;

		/// <summary>
		/// Set by CreateSnapShot to the working folder's txt_files subfolder, whether or not that
		/// folder was cleaned first.
		/// </summary>
		public static string TempPath { get; set; }

		/// <summary>
		/// Opens an existing file and parses it into an XDocument, disposing the stream before
		/// returning; a missing file throws, since FileMode.Open does not create one.
		/// </summary>
		public static XDocument LoadSanitizedSnapshot(string pathToSnapShot)
		{
			XDocument result;

			using (var stream = new FileStream(pathToSnapShot, System.IO.FileMode.Open))
			{
				result = XDocument.Load(stream);
			}

			return result;
		}

		public static string CreateSnapshotPath(string snapshotDirPath, int snapshotId)
		{
			return CreatePath(snapshotDirPath, "snapshot", snapshotId);
		}

		/// <summary>
		/// Deletes the txt_files subfolder under snapshotDirPath and, if withCreation is set,
		/// recreates it empty; returns the subfolder's path either way.
		/// </summary>
		public static string CleanUp(string snapshotDirPath, bool withCreation)
		{
			var result = CleanUpDirectory(snapshotDirPath, "txt_files");

            if (withCreation)
            {
                ZlpIOHelper.CreateDirectory(result);
            }

            return result;
		}

		/// <summary>
		/// Id 1 removes the first snapshot's XML, its permission file and txt_files; id 2 removes
		/// the second snapshot's files; id 0 does both plus the cab list, the INF file and the
		/// FileListForCab and ico_files folders. Any other id does nothing, and errors are only
		/// logged.
		/// </summary>
		public static void CleanUp(string snapshotDirPath, int snapshotId)
		{
			try
			{
				if (snapshotId == 1 || snapshotId == 0)
				{
					CleanUpFileWithPerms(snapshotDirPath, 1);
					CleanUpDirectory(snapshotDirPath, "txt_files");
				}

				if (snapshotId == 2 || snapshotId == 0)
				{
					CleanUpFileWithPerms(snapshotDirPath, 2);

					if (snapshotId == 0)
					{
						DeleteFile(ZlpPathHelper.Combine(snapshotDirPath, "filelist.ddf"));
						DeleteFile(GeneralConfiguration.InfFileLocation);

						CleanUpDirectory(snapshotDirPath, "FileListForCab");
						CleanUpDirectory(snapshotDirPath, "ico_files");
					}
				}
			}
			catch (Exception ex)
			{
				var msg = ex.Message + "\n" + ex.StackTrace;
				Logger.Log(LogLevel.DEBUG, msg);
			}
		}

		/// <summary>
		/// Produces snapshot number snapshotId: returns early if it already exists, collects all
		/// sections into one XML file, zips the working folder into pathForResult, and always
		/// removes the working folder afterwards.
		/// </summary>
		public static void CreateSnapShot(string snapshotDirPath, int snapshotId, string pathForResult,
		                                  BackgroundWorker bw, bool copyFiles = true)
		{
			if (ExternalSnapshotTool.Current == null)
			{
				ExternalSnapshotTool.Configure();
			}

			Logger.Log(LogLevel.INFO, "Create snapshot started snapshotDirPath = {0}, snapshotId = {1}",
			           snapshotDirPath, snapshotId);
			Thread thrWorker = null;

			try
			{
				string snapshotPath = CreateSnapshotPath(snapshotDirPath, snapshotId);
				// In SysTracer mode the .mgsn path is blanked, matching the later branch where the
				// archive is written straight to pathForResult rather than to snapshot{id}.mgsn.
				string snapshotsMgsnPath = CreateMgsnSnapshotPath(snapshotId);
				if (GeneralConfiguration.IsSysTracer)
				{
					snapshotsMgsnPath = String.Empty;
				}

				// Only the first snapshot consults the external tool and resets txt_files; a later
				// snapshot keeps txt_files as it is and only checks for its own XML or archive.
				if (snapshotId == 1)
				{
					if ((ZlpIOHelper.FileExists(snapshotPath) && new ZlpFileInfo(snapshotPath).Length > 0) ||
					    (ExternalSnapshotTool.Current.IsSnapshotCreated(snapshotDirPath, 1)) ||
					    ZlpIOHelper.FileExists(snapshotsMgsnPath))
					{
						Logger.Log(LogLevel.INFO, Messages.GetText("First snapshot already exists"));
						return;
					}

					TempPath = CleanUp(snapshotDirPath, copyFiles);
				}
				else
				{
					TempPath = ZlpPathHelper.Combine(snapshotDirPath, "txt_files");
					if ((ZlpIOHelper.FileExists(snapshotPath) && new ZlpFileInfo(snapshotPath).Length > 0) ||
					    ZlpIOHelper.FileExists(snapshotsMgsnPath))
					{
						Logger.Log(LogLevel.INFO, Messages.GetText("Second snapshot already exists"));
						return;
					}
				}

				absExclList.Add(snapshotDirPath);

				if (!ZlpIOHelper.DirectoryExists(snapshotDirPath))
				{
					ZlpIOHelper.CreateDirectory(snapshotDirPath);
				}

				// CreateAlways below would truncate the file anyway; deleting it first also drops
				// its old attributes.
				DeleteFile(snapshotPath);
				var semaphor = new SnapshotSemaphor();

				SnapshotConfiguration.ProgressState.Reset();
				if (bw.CancellationPending)
				{
					return;
				}

				Logger.Log(LogLevel.DEBUG, "Saving snaphop to file = {0}", snapshotPath);
				// Opened for read and write with read sharing, so other readers can open the file
				// while it is being written.
				using (var fsSnapshot = new FileStream(ZlpIOHelper.CreateFileHandle(snapshotPath, CreationDisposition.CreateAlways,
				                                                                    ZetaLongPaths.Native.FileAccess.GenericRead |
				                                                                    ZetaLongPaths.Native.FileAccess.GenericWrite,
				                                                                    ZetaLongPaths.Native.FileShare.Read),
				                                       System.IO.FileAccess.ReadWrite))
				{
					var root = new XElement("snapshot",
					                        new XAttribute("created", DateTime.Now.ToString("G")),
					                        new XAttribute("machine", Environment.MachineName),
					                        new XAttribute("user", Environment.UserName),
					                        new XAttribute("si", snapshotId)
					             );

					var resetEventGenSnapFinished = new AutoResetEvent(false);
					resetEventGenSnapFinished.Reset();

					// The worker adds sections to root until the scan finishes or is aborted;
					// services and devices run only while their state is NotStarted, so they are
					// normally added once.
					thrWorker = new Thread(delegate()
					{
						CreateGeneratorSnapshot(snapshotId, root);

						do
						{
							CreateServices(snapshotId, root);
							CreatePrinters(snapshotId, root);

							lock (semaphor)
							{
								// While the external tool reports a file system or registry scan,
								// the worker waits 200 ms and retries; continue jumps to the loop
								// condition, so an abort still ends the loop.
								if (semaphor.FileSystemScan || semaphor.RegistryScan)
								{
									Thread.Sleep(200);
									continue;
								}

								semaphor.FileSystemPermissionScan = true;
								semaphor.RegistryPermissionScan = true;
							}

							if (!ExternalSnapshotTool.Current.IsPermissionSnapshotExternal
							    && PermissionsSnapshot.IsSelected
							    && PermissionsSnapshot.State == ScanState.NotStarted)
							{
								ScanPermissions(snapshotDirPath, snapshotId);
							}

							lock (semaphor)
							{
								semaphor.FileSystemPermissionScan = false;
								semaphor.RegistryPermissionScan = false;
							}

							Thread.Sleep(200);
						} while (!AbortSnapshoting && !ProgressState.IsScanFinished);

						resetEventGenSnapFinished.Set();
						return;
					});

					thrWorker.Start();

					// Runs on the calling thread; the semaphor flags set here and by the worker
					// keep the two kinds of scan apart.
					ExternalSnapshotTool.Current.CreateMultiSnapshot(snapshotDirPath, snapshotId, copyFiles, semaphor);

					// root is only complete once the worker signals, so serialization must wait
					// for it.
					resetEventGenSnapFinished.WaitOne();

					if (bw.CancellationPending)
					{
						return;
					}

					// UnicodeEncoding writes UTF-16, which matches the "utf-16" declaration below.
					using (var streamWriter = new XmlTextWriter(fsSnapshot,
					                                            new System.Text.UnicodeEncoding()))
					{
						var doc = new XDocument(
						                        new XDeclaration("1.0", "utf-16", "yes"));

						doc.AddFirst(root);
						doc.Save(streamWriter);
					}

					ZippingProcess.State = ScanState.InProgress;

					string path = GeneralConfiguration.IsSysTracer
						              ? pathForResult
						              : $"{pathForResult}\\snapshot{snapshotId}.mgsn";

					// Zips the whole working folder, including the XML just written; on failure
					// any partial archive is removed and an exception goes through the catch below
					// to the caller.
					var result = SevenZip.ZipContent(snapshotDirPath, path, SevenZip.CompressionLevel.Lowest);
					ZippingProcess.State = ScanState.Completed;

					if (result != SevenZip.SevenZipErrCodes.OK)
					{
						if (ZlpIOHelper.FileExists(path))
						{
							FileSystemHelper.DeletingFile(path);
						}

						throw new ApplicationException("Failed to generate .mgsn snpashot file");
					}

					Logger.Log(LogLevel.INFO, "Create snapshot completed snapshotDirPath = {0}, snapshotId = {1}",
					           snapshotDirPath, snapshotId);
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogLevel.ERROR, ex.Message, ex);
				// The worker thread is aborted and joined so it does not keep writing into root or
				// the temp folder while the finally block deletes the folder. The caller then gets
				// the exception, since no snapshot was written.
				if (thrWorker != null && thrWorker.IsAlive)
				{
					thrWorker.Abort();
					thrWorker.Join();
				}

				throw;
			}
			finally
			{
				// Runs on every exit from the try, including the early returns for an existing
				// snapshot, so the working folder is removed in each case.
				DeletingTrashProcess.State = ScanState.InProgress;
				try
				{
					var dirInfo = new ZlpDirectoryInfo(snapshotDirPath);
					foreach (var d in dirInfo.GetDirectories())
					{
						foreach (var f in d.GetFiles())
						{
							// Files may be read-only; their attributes are reset to Normal so
							// Delete can remove them. Only files directly inside each subfolder
							// are reset.
							f.Attributes = ZetaLongPaths.Native.FileAttributes.Normal;
							f.Delete();
						}

						d.Delete(true);
					}

					dirInfo.Delete(true);
				}
				catch
				{
					Logger.Log(LogLevel.WARN, "Failed delete temp snapshot's folder.");
				}

				DeletingTrashProcess.State = ScanState.Completed;
			}
		}

		/// <summary>
		/// Marks devices InProgress, then adds printers, mapped drives and network adapters. If a
		/// helper resets the state to NotStarted because of an abort, the state is not set to
		/// Completed, and the loop's guard allows another run.
		/// </summary>
		private static void CreatePrinters(int snapshotId, XElement root)
		{
			if (DevicesSnapshot.IsSelected && DevicesSnapshot.State == ScanState.NotStarted &&
			    !AbortSnapshoting)
			{
				DevicesSnapshot.State = ScanState.InProgress;
				var printers = mgnObject.GetObjects(SnapSectionType.SNAP_PRINTERS);
				NodesInitHelper.CreatePrinters(snapshotId, root, printers);

				CreateNetworkConnections(snapshotId, root);
				CreateNetworkAdapters(snapshotId, root);

				if (DevicesSnapshot.State == ScanState.InProgress)
				{
					DevicesSnapshot.State = ScanState.Completed;
				}
			}
		}

		/// <summary>
		/// Connections and adapters share one container element, which is added to root only if
		/// either list produced child nodes.
		/// </summary>
		private static void CreateNetworkAdapters(int snapshotId, XElement root)
		{
			if (!AbortSnapshoting && (DevicesSnapshot.IsSelected &&
			                          DevicesSnapshot.State == ScanState.InProgress))
			{
				var netAdaptersEl = new XElement("networkConnectionsAndAdapters");

				var netConns = mgnObject.GetObjects(SnapSectionType.SNAP_NET_CONNS);
				NodesInitHelper.CreateNetworkConnections(snapshotId, netAdaptersEl, netConns);

				var netAdapters = mgnObject.GetObjects(SnapSectionType.SNAP_NET_ADAPTERS);
				NodesInitHelper.CreateNetworkAdapters(snapshotId, netAdaptersEl, netAdapters);

				if (netAdaptersEl.HasElements)

				{
					root.Add(netAdaptersEl);
				}
			}
			else
			{
				// Reached on abort or when the device state has already moved on; resetting to
				// NotStarted keeps CreatePrinters from marking the section Completed.
				DevicesSnapshot.State = ScanState.NotStarted;
			}
		}

		/// <summary>
		/// Adds the mapped network drives node to root; like CreateNetworkAdapters, it puts the
		/// device state back to NotStarted when skipped.
		/// </summary>
		private static void CreateNetworkConnections(int snapshotId, XElement root)
		{
			if (!AbortSnapshoting && (DevicesSnapshot.IsSelected &&
			                          DevicesSnapshot.State == ScanState.InProgress))
			{
				var netDrives = mgnObject.GetObjects(SnapSectionType.SNAP_NETWORK_DRIVES);
				XElement mRootNode = NodesInitHelper.CreateMappedNetworkDrives(snapshotId, netDrives);
				root.Add(mRootNode);
			}
			else
			{
				DevicesSnapshot.State = ScanState.NotStarted;
			}
		}

		/// <summary>
		/// Guarded by NotStarted, so services are read and added once, then marked Completed.
		/// </summary>
		private static void CreateServices(int snapshotId, XElement root)
		{
			if (ServicesSnapshot.IsSelected && ServicesSnapshot.State == ScanState.NotStarted &&
			    !AbortSnapshoting)
			{
				ServicesSnapshot.State = ScanState.InProgress;
				var osServices = mgnObject.GetObjects(SnapSectionType.SNAP_SERVICES);
				NodesInitHelper.CreateServices(snapshotId, root, osServices);
				ServicesSnapshot.State = ScanState.Completed;
			}
		}

		/// <summary>
		/// The full permission scan runs before the abort check; if the snapshot was aborted or
		/// permissions were deselected, the result is discarded and nothing is written.
		/// </summary>
		private static void ScanPermissions(string path, int id)
		{
			Logger.Log(LogLevel.INFO, Messages.GetText("SNAP_PERMS"));
			var pmFilePath = ZlpPathHelper.Combine(path, $"permission_snapshot_{id}.xml");

			var pmList = new PermissionList();
			pmList.Scan();

			if (AbortSnapshoting || !PermissionsSnapshot.IsSelected)
			{
				return;
			}

			var t = new TSerializer<PermissionList>();
			t.Save(pmList, pmFilePath);
		}

		/// <summary>
		/// For example, id 2 gives snapshot2.mgsn inside the configured snapshot folder.
		/// </summary>
		private static string CreateMgsnSnapshotPath(int snapshotId)
		{
			return ZlpPathHelper.Combine(SnapShotFolder, "snapshot" + snapshotId + ".mgsn");
		}

		private static string CreateSnapshotPemissionPath(string snapshotDirPath, int snapshotId)
		{
			return CreatePath(snapshotDirPath, "permission_snapshot_", snapshotId);
		}

		/// <summary>
		/// Adds local and network drive files, environment variables and registry nodes, each only
		/// if the external tool does not provide that section itself.
		/// </summary>
		private static void CreateGeneratorSnapshot(int snapshotId, XElement root)
		{
			if (!ExternalSnapshotTool.Current.IsLoaclFilesSnapshotExternal)
			{
				Logger.Log(LogLevel.INFO, Messages.GetText("SNAP_LOC_DRIVES"));
				List<CustomManagmentObject> locDrives =
					mgnObject.GetObjects(SnapSectionType.SNAP_LOC_DRIVES);
				XElement dRootNode = NodesInitHelper.CreateLocalDriveFiles(snapshotId, locDrives);
				root.Add(dRootNode);

				Logger.Log(LogLevel.INFO, Messages.GetText("SNAP_NET_DRIVES"));
				List<CustomManagmentObject> netDrives = mgnObject.GetObjects(SnapSectionType.SNAP_NET_DRIVES);
				dRootNode = NodesInitHelper.CreateNetDriveFiles(snapshotId, netDrives);
				root.Add(dRootNode);
			}

			if (!ExternalSnapshotTool.Current.IsEnvVarsSnapshotExternal)
			{
				Logger.Log(LogLevel.INFO, Messages.GetText("SNAP_ENVS"));
				// The C# literal yields two backslash characters between domain and user, as in
				// DOMAIN\\USER, and this is passed as the filter for the user's variables.
				var searchPattern = Environment.UserDomainName + "\\\\" + Environment.UserName;
				var eRootNode = new XElement("env_vars");
				List<CustomManagmentObject> sysEnvVarsForStore =
					mgnObject.GetObjects(SnapSectionType.SNAP_SYS_ENVS);
				NodesInitHelper.CreateSysEnvVars(snapshotId, eRootNode, sysEnvVarsForStore);

				List<CustomManagmentObject> enVars =
					mgnObject.GetObjects(SnapSectionType.SNAP_ENVS, searchPattern);
				NodesInitHelper.CreateUserEnvVars(snapshotId, eRootNode, enVars);

				// System and user variables share one env_vars element, which is added only when
				// at least one variable was written.
				if (eRootNode.HasElements)
				{
					root.Add(eRootNode);
				}
			}

			if (!ExternalSnapshotTool.Current.IsRegistrySnaphotExternal)
			{
				NodesInitHelper.CreateRegistry(snapshotId, root);
			}
		}

		private static void CleanUpFileWithPerms(string snapshotDirPath, int snapshotId)
		{
			var snapshotPath = CreateSnapshotPath(snapshotDirPath, snapshotId);
			var snapshotpermissionPath = CreateSnapshotPemissionPath(snapshotDirPath, snapshotId);
			DeleteFile(snapshotPath);
			DeleteFile(snapshotpermissionPath);
		}

		/// <summary>
		/// Clears the attributes of the folder's top-level files so read-only ones do not block
		/// deletion, then deletes the folder recursively; returns the full path even when the
		/// folder did not exist.
		/// </summary>
		private static string CleanUpDirectory(string rootPath, string subDirName)
		{
			var fullPath = ZlpPathHelper.Combine(rootPath, subDirName);
			if (ZlpIOHelper.DirectoryExists(fullPath))
			{
				var di = new ZlpDirectoryInfo(fullPath);
				foreach (var fileInfo in di.GetFiles())
				{
					fileInfo.Attributes = ZetaLongPaths.Native.FileAttributes.Normal;
					fileInfo.Delete();
				}

				ZlpIOHelper.DeleteDirectory(fullPath, true);
			}

			return fullPath;
		}

		/// <summary>
		/// Checks for the file first, so a missing file is not treated as an error.
		/// </summary>
		private static void DeleteFile(string fileName)
		{
            if (ZlpIOHelper.FileExists(fileName))
            {
                ZlpIOHelper.DeleteFile(fileName);
            }
        }

		/// <summary>
		/// Builds folder + name + id and forces the .xml extension: ("C:\\snap", "snapshot", 1)
		/// gives C:\\snap\\snapshot1.xml, and "permission_snapshot_" gives
		/// permission_snapshot_1.xml. A null or empty folder falls back to the configured snapshot
		/// folder.
		/// </summary>
		private static string CreatePath(string snapshotDirPath,
		                                 string fileName,
		                                 int snapshotId)
		{
			if (string.IsNullOrEmpty(snapshotDirPath))
			{
				snapshotDirPath = SnapShotFolder;
			}

            return ZlpPathHelper.ChangeExtension(ZlpPathHelper.Combine(snapshotDirPath, fileName + snapshotId),
                                                 ".xml");
        }
	}
}
