using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Windows;
using System.Diagnostics;

namespace Axon
{
	[RunInstaller(true)]
	public class InstallerCustomActions : System.Configuration.Install.Installer
	{
		private System.ComponentModel.IContainer components = null;

		public InstallerCustomActions()
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}

		[SecurityPermissionAttribute(SecurityAction.Demand)]
		public override void Install(IDictionary stateSaver)
		{
			base.Install(stateSaver);
			
		}

		private const string pythonVersion = "2.7.3";
		private const string pythonInstallerSubPath = @"Python Setup\python-2.7.3.msi";

		/// <summary>
		/// This method is called if the install is committed, ie. not rolled-back.
		/// </summary>
		/// <param name="savedState">
		///  IDictionary containing the saved installation state.
		/// </param>
		[SecurityPermissionAttribute(SecurityAction.Demand)]
		public override void Commit(IDictionary savedState)
		{
			// The base commit runs first, so the Python check and data archiving only happen after
			// the standard commit steps.
			base.Commit(savedState);
			try
			{
				bool doPythonInstall = false;

				//we check if version file containing version numbers exist.
				if (!Directory.Exists(Environment.GetEnvironmentVariable("SYSTEMDRIVE") + "\\Python27"))
					doPythonInstall = true;
				else if (File.Exists(Environment.GetEnvironmentVariable("SYSTEMDRIVE") + "\\Python27\\README.txt"))
				{
					//We check if the python version is the one required. If not we install the required version.
					string line = File.ReadLines(Environment.GetEnvironmentVariable("SYSTEMDRIVE") + "\\Python27\\README.txt").First();

					// Only the first line of README.txt is checked. The required version must be
					// its final characters, for example a line ending in "2.7.3".
					if (!line.EndsWith(pythonVersion))
						doPythonInstall = true;
				}
				else
					doPythonInstall = true;


				if (doPythonInstall)
				{
					// The "name" parameter is expected to hold the install folder. TrimEnd removes
					// every trailing backslash before the installer subpath is joined to it.
					var target = Context.Parameters["name"];
					if (target.EndsWith(@"\\"))
						target = target.TrimEnd('\\');

					target = Path.Combine(target, pythonInstallerSubPath);


					// The Python installer is started but not awaited, so Commit can return while
					// it is still running.
					Process.Start(target);
				}
			}
			catch (Exception ex)
			{
				// Any failure in the Python check or launch ends up here and does not stop the
				// data archiving below.
				MessageBox.Show(ex.Message, "Error installing Python");
			}

			try
			{
				//We move old log file so that updates goes into an empty log file.
				string AxonDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Axon");
				// The old folder is renamed with a suffix built from the date and time without
				// zero padding, for example "Axon2013-5-7-9-4". If the rename throws, the empty
				// catch ignores it.
				if (Directory.Exists(AxonDir))
					Directory.Move(AxonDir, AxonDir + DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day + "-" + DateTime.Now.Hour + "-" + DateTime.Now.Minute); //move old log dir
			}
			catch { }
		}

		[SecurityPermissionAttribute(SecurityAction.Demand)]
		public override void Rollback(IDictionary savedState)
		{
			base.Rollback(savedState);
			
		}

		[SecurityPermissionAttribute(SecurityAction.Demand)]
		public override void Uninstall(IDictionary savedState)
		{
			base.Uninstall(savedState);
			
		}
	}
}
