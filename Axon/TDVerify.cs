/*
 * Runs the native verifier from verify.dll on an STL file on a BackgroundWorker and reports Good,
 * Bad or Undefined to the caller's handler. Begin3DVerify records the result path before starting
 * the worker. The worker deletes any old result file and calls doVerify. On completion the result
 * file is read and its verdict is passed on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.IO;

namespace Axon
{
  internal class TDVerify
  {
    [DllImport("verify.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void doVerify(String source, String target, String args);

    public delegate void TDVerifyCompletedEventHandler(TDVerifyResult tdVerifyResult);
    private TDVerifyCompletedEventHandler tdVerifyCompletedEventHandler;

    internal void Begin3DVerify(string stlFilePath, TDVerifyCompletedEventHandler tdVerifyCompletedEventHandler)
    {
      this.tdVerifyCompletedEventHandler = tdVerifyCompletedEventHandler;
      // Drops the last four characters, which assumes a three-letter extension: cube.stl becomes
      // cube.vmf.
      tdVerifyResultFilePath = stlFilePath.Remove(stlFilePath.Length - 4) + ".vmf";

      tdVerifyThreadBgWorker = new BackgroundWorker();
      tdVerifyThreadBgWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(TDVerifyThreadBgWorker_DoWork);
      tdVerifyThreadBgWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(TDVerifyThreadBgWorker_RunWorkerCompleted);
      tdVerifyThreadBgWorker.RunWorkerAsync(stlFilePath);

    }

    private BackgroundWorker tdVerifyThreadBgWorker;

    private void TDVerifyThreadBgWorker_DoWork(object sender, DoWorkEventArgs e)
    {
      string inputFilePath = (string)e.Argument;

      // cube.stl becomes cube_v.stl, the output path passed to the verifier.
      string outputFilePath = inputFilePath.Insert(inputFilePath.Length - 4, "_v");

      // An earlier run's result file would otherwise be read as this run's when the verifier
      // writes none.
      File.Delete(tdVerifyResultFilePath);
      doVerify(inputFilePath, outputFilePath, "-vmf");
    }

    private void TDVerifyThreadBgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      // The file is read even when DoWork threw; with no result file the verdict is Undefined.
      TDVerifyResult tdVerifyResult = ReadTDVerifyResult(tdVerifyResultFilePath);

      if (tdVerifyCompletedEventHandler != null)
        tdVerifyCompletedEventHandler(tdVerifyResult);
    }

    public enum TDVerifyResult { Undefined, Good, Bad };

    private string tdVerifyResultFilePath;
    /// <summary>
    /// Scans from the last line backward and takes the first line that ends in "was GOOD" or "was
    /// BAD", so a file whose BAD line follows a GOOD line gives Bad. A missing file, no match or a
    /// read error leaves Undefined.
    /// </summary>
    private TDVerifyResult ReadTDVerifyResult(string tdVerifyResultFilePath)
    {
      TDVerifyResult tdVerifyResult = TDVerifyResult.Undefined;
      if (File.Exists(tdVerifyResultFilePath))
      {
        try
        {
          string[] lines = File.ReadAllLines(tdVerifyResultFilePath);
          for (int line = lines.Length - 1; line >= 0; line--)
          {
            if (lines[line].EndsWith("was GOOD"))
            {
              tdVerifyResult = TDVerifyResult.Good;
              break;
            }
            if (lines[line].EndsWith("was BAD"))
            {
              tdVerifyResult = TDVerifyResult.Bad;
              break;
            }
          }
        }
        catch
        {
        }
      }

      return tdVerifyResult;
    }
  }
}
