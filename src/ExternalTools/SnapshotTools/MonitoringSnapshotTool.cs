/*
 * Records changes with a system monitor, which starts at snapshot 1 and stops at snapshot 2,
 * writing monitoring.xml into the shared snapshot folder. Compare then copies that result into a
 * given snapshot directory and moves the txt_files folder beside it. MergeDiffFile loads the
 * copied monitoring.xml as the new diff summary, keeps the old root's name, attributes and
 * declaration, passes several sections from the old summary to AddElement, and tags file entries
 * by kind before it deletes the copy. The calls must run in this order: CreateMultiSnapshot(1),
 * CreateMultiSnapshot(2), Compare, MergeDiffFile.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Snapshots.Snapshots;
using BusinessLayer.Utils;
using PACE.Common.Logging;
using SystemMonitoring;
using SystemMonitoring.Common;
using SnapshotConfiguration = BusinessLayer.Common.Configurations.SnapshotConfiguration;
using ZetaLongPaths;

namespace BusinessLayer.Snapshots.ExternalTools.SnapshotTools
{
	public class MonitoringSnapshotTool : ISnapshotTool, IConfigurationNode
	{
		/// <summary>
		/// It is restarted at snapshot 1 and read at snapshot 2, so the same instance must handle
		/// both calls for the logged time to cover the monitoring run.
		/// </summary>
		private readonly Stopwatch stopwatch = new Stopwatch();

		/// <summary>
		/// Only local files, permissions and registry report true, and these are the kinds whose
		/// states CreateMultiSnapshot marks Completed.
		/// </summary>
		public bool IsEnvVarsSnapshotExternal { get { return false; } }
		public bool IsLoaclFilesSnapshotExternal { get { return true; } }
		public bool IsNetworkAdaptersSnapshotExternal { get { return false; } }
		public bool IsNetworkFilesSnapshotExternal { get { return false; } }
		public bool IsPermissionSnapshotExternal { get { return true; } }
		public bool IsPrintersSnapshotExternal { get { return false; } }
		public bool IsRegistrySnaphotExternal { get { return true; } }
		public bool IsServicesSnapshotExternal { get { return false; } }

		public ToolMonitor Monitor
		{
			get { return null; }
		}

		public string NodeName { get { return "SsSnapshotTool"; } }

		[Obsolete("I suppose this property is not needed anymore.")]
		public bool Use
		{
			get
			{
				return true;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public void CleanUp(string snapshotDirPath, int snapshotId)
		{
		}

		/// <summary>
		/// Copies monitoring.xml, where there is one, into the snapshot folder and replaces any
		/// earlier txt_files there with the fresh ones; always reports success.
		/// </summary>
		public bool Compare(string snapshotDirPath, string snapshotDirPath2 = null)
		{
			// Without a monitoring result nothing is copied, and MergeDiffFile reports it.
			if (ZlpIOHelper.FileExists(SnapshotConfiguration.SnapShotFolder + "\\monitoring.xml"))
			{
				// Overwrite is true, so copying again into the same snapshot directory replaces
				// the earlier monitoring.xml.
				ZlpIOHelper.CopyFile(SnapshotConfiguration.SnapShotFolder + "\\monitoring.xml", snapshotDirPath + "\\monitoring.xml", true);
			}

			// Move the txt_files from monitoringPath into snapshotDir
			var fromDir = System.IO.Path.Combine(SnapshotConfiguration.SnapShotFolder, "txt_files");
			var toDir = System.IO.Path.Combine(snapshotDirPath, "txt_files");

			if (ZlpIOHelper.DirectoryExists(fromDir))
			{
				if (ZlpIOHelper.DirectoryExists(toDir))
				{
					// The old target folder is deleted first, so files from an earlier run cannot
					// mix with the newly moved ones.
					ZlpIOHelper.DeleteDirectory(toDir, true);
				}
				ZlpIOHelper.CreateDirectory(toDir);
				FileSystemHelper.MoveDirectory(fromDir, toDir);
			}

			return true;
		}

		[Obsolete("We never really configure the tool")]
		public void Configure(XElement toolConfigNode)
		{
		}

		public bool CreateMultiSnapshot(string snapshotDirPath, int snapshotId, bool copyFiles, SnapshotSemaphor semaphor)
		{
			// The snapshot folder must exist before the monitor starts, because snapshot 2 writes
			// monitoring.xml into it.
			if (snapshotId == 1)
			{
				//ensure we create the snapshot folder before starting snapshots so that the profile snapshot has a place to put the .inf file
				if (!ZlpIOHelper.DirectoryExists(SnapshotConfiguration.SnapShotFolder))
				{
					ZlpIOHelper.CreateDirectory(SnapshotConfiguration.SnapShotFolder);
				}

				Logger.Log(LogLevel.High, PerfomanceTag.GetStartTag("[Monitoring]"));
				stopwatch.Restart();
				Singleton<SystemMonitor>.Instance.Start();
			}

			// Stopping with a path writes the result that Compare later copies; any snapshotId
			// other than 1 or 2 skips both blocks and only updates states.
			if (snapshotId == 2)
			{
				Singleton<SystemMonitor>.Instance.Stop(SnapshotConfiguration.SnapShotFolder + "\\monitoring.xml");

				stopwatch.Stop();
				Logger.Log(LogLevel.High, PerfomanceTag.GetCompletedTag("[Monitoring]", stopwatch.Elapsed));
			}

			// The monitor covers every selected drive and registry root in a single run, so all of
			// them are marked Completed on each call, whatever the id.
			var snapshotItems = SnapshotConfiguration.LocalDrives.Concat(SnapshotConfiguration.RegistryRoots).Where(item => item.IsSelected);
			foreach (var item in snapshotItems)
			{
				item.State = SnapshotConfiguration.ScanState.Completed;
			}
			if (SnapshotConfiguration.PermissionsSnapshot.IsSelected)
			{
				SnapshotConfiguration.PermissionsSnapshot.State = SnapshotConfiguration.ScanState.Completed;
			}

			return true;
		}

		public bool IsSnapshotCreated(string snapshotDirPath, int snapshotId)
		{
			// This checks only that the folder exists, not that it holds any monitoring output.
			return ZlpIOHelper.DirectoryExists(snapshotDirPath);
		}

		public void MergeDiffFile(ref XDocument diffSummary, string snapshotDirPath)
		{
			// For example "C:\snap" and "C:\snap\" both lead to "C:\snap\monitoring.xml", which is
			// the copy that Compare placed there.
			var externalDiffFilePath = CreateDiffFileName(snapshotDirPath);

			// The file is missing when Compare found no monitoring.xml in the snapshot folder to
			// copy.
			if (!ZlpIOHelper.FileExists(externalDiffFilePath))
			{
				throw new FileNotFoundException(Messages.GetText("EXTERNALDIFF_NOTFOUND"));
			}

			XDocument externalDiffSummary;

			// Suggested by MSDN at http://msdn.microsoft.com/en-us/library/system.xml.linq.xelement.load.aspx
			using (XmlTextReader reader = new XmlTextReader(externalDiffFilePath))
			{
				// Setting a null resolver stops the reader from fetching external DTDs or entities
				// while it loads the file.
				reader.XmlResolver = null;
				externalDiffSummary = XDocument.Load(reader, LoadOptions.None);
				reader.Close();
			}

			// On this early return diffSummary is left unchanged, and the monitoring.xml file
			// stays on disk because the delete at the end is skipped.
			if (externalDiffSummary.Root == null || diffSummary.Root == null)
			{
				return;
			}

			// The monitoring root is given the existing root's name and attributes so that it can
			// take the place of the old summary.
			externalDiffSummary.Root.RemoveAttributes();
			externalDiffSummary.Root.Name = diffSummary.Root.Name;
			externalDiffSummary.Root.Add(diffSummary.Root.Attributes());

			{
				// These section names are passed with both summaries to AddElement, and they match
				// the kinds this tool reports as not external.
				SsMakeExternalSnapshotTool.AddElement(diffSummary, externalDiffSummary, "mappedNetworkDrives");
				SsMakeExternalSnapshotTool.AddElement(diffSummary, externalDiffSummary, "networkConnectionsAndAdapters");
				SsMakeExternalSnapshotTool.AddElement(diffSummary, externalDiffSummary, "env_vars");
				SsMakeExternalSnapshotTool.AddElement(diffSummary, externalDiffSummary, "printers");
				SsMakeExternalSnapshotTool.AddElement(diffSummary, externalDiffSummary, "services");

				// Handle lnk files
				var lnkFiles = externalDiffSummary.Root.Descendants("file").Where(file =>
												{
													var si = file.Attribute("si");
													var name = file.Attribute("name");
													return si != null && ! (si.Value.Equals("1")) &&
																 name != null && name.Value.ToLower().IndexOf(".lnk", StringComparison.Ordinal) > 0;
												});
				foreach (var file in lnkFiles)
				{
					file.SetAttributeValue("type", "lnk");
				}

				// Handle ini, corrupted and appended files
				var addedFiles = externalDiffSummary.Root.Descendants("file").Where(file =>
												{
													var si = file.Attribute("si");
													return si != null && si.Value.Equals("2") && file.Attribute("type") == null;
												});
				addedFiles.ForEach(file =>
														{
															var fileInfo = file.Attribute("name") != null
																	 ? new ZlpFileInfo(file.Attribute("name").Value)
																	 : null;
															if (fileInfo != null)
															{
																if (SnapshotConfiguration.CheckFileRegExp("ini", fileInfo.Name, fileInfo.Extension))
																{
																	file.SetAttributeValue("type", "ini");
																}
																else if (SnapshotConfiguration.CheckFileRegExp("appended", fileInfo.Name, fileInfo.Extension))
																{
																	file.SetAttributeValue("type", "app");
																}
															}
														});

				// After this the caller's reference points to the monitoring document, so changes
				// made to the old summary are no longer seen.
				externalDiffSummary.Declaration = diffSummary.Declaration;
				diffSummary = externalDiffSummary;
			}

			// The copied file is removed only after a successful merge, so a second MergeDiffFile
			// on the same directory throws FileNotFoundException.
			ZlpIOHelper.DeleteFile(externalDiffFilePath);
		}

		public void Reset()
		{
			// The monitor is stopped without an output path.
			Singleton<SystemMonitor>.Instance.Stop();
		}

		public void SaveConfiguration(System.Xml.XmlElement element)
		{
			throw new NotSupportedException();
		}

		private static string CreateDiffFileName(string snapshotDirPath)
		{
			// A trailing backslash is added only when it is missing, so the separator never
			// appears twice.
			if (!snapshotDirPath.EndsWith("\\"))
			{
				snapshotDirPath += "\\";
			}

			return snapshotDirPath + "monitoring.xml";
		}


	}
}
