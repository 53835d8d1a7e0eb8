/*
 * Reads triangle vertices from ASCII or binary STL files and writes binary STL files, passing
 * points through caller-supplied delegates. The readers open the file, hand each vertex to
 * AddVertexPointsDelegate with a progress percentage, and close the file in a finally block. The
 * writer pulls vertices from GetVertexPointsDelegate in groups of three and writes one 50-byte
 * record per triangle. Open and processing failures come out as ApplicationException with the
 * original exception as inner exception.
 */
namespace Axon
{
	using System;
	using System.IO;
	using System.Globalization;
	using System.Text.RegularExpressions;

	internal class StlFileReaderWriter
	{
		/// <summary>
		/// The percent argument is the stream position times 100 divided by stream length, so it
		/// runs from 0 to 100 as reading proceeds.
		/// </summary>
		public delegate void AddVertexPointsDelegate(double pointX, double pointY, double pointZ, byte percent);

		/// <summary>
		/// Captures the first three non-blank tokens after "vertex"; they are parsed as numbers
		/// only after a match.
		/// </summary>
		private static Regex matchRegex = new Regex(@"^\s*vertex\s*(\S*)\s*(\S*)\s*(\S*)");

		/// <summary>
		/// Returns false without opening the file when the delegate is null, and false when the
		/// second line does not mention a normal.
		/// </summary>
		public static bool ReadAsciiStlFile(string filepath, AddVertexPointsDelegate addVertexPointsDelegate)
		{
			bool result = false;

			if (addVertexPointsDelegate != null)
			{
				StreamReader reader = null;

				try
				{
					reader = File.OpenText(filepath);
				}
				catch (Exception ex)
				{
					// Any open failure, such as a missing file or a bad path, is wrapped here.
					throw new ApplicationException("Error opening ASCII STL file", ex);
				}

				try
				{
					// <solid> <name>
					reader.ReadLine();
					// The first line is discarded unchecked; only this second line decides whether
					// parsing goes on.
					string line = reader.ReadLine();

					// facet normal ni nj nk
					if ((line != null) && line.Contains("ormal"))
					{
						// read rest of lines in
						while (!reader.EndOfStream)
						{
							line = reader.ReadLine();

							// Lines such as "outer loop" or "endfacet" fail the match and are
							// skipped.
							Match match = matchRegex.Match(line);

							// The en-GB culture makes "1.5" parse with a dot decimal separator; a
							// malformed token throws FormatException, which this method does not
							// wrap.
							if (match.Success)
							{
								// vertex x y z
								addVertexPointsDelegate(
									double.Parse(match.Groups[1].Value, new CultureInfo("en-GB", false)),
									double.Parse(match.Groups[2].Value, new CultureInfo("en-GB", false)),
									double.Parse(match.Groups[3].Value, new CultureInfo("en-GB", false)),
									(byte)((100 * reader.BaseStream.Position) / reader.BaseStream.Length));
							}
						}

						result = true;
					}
				}
				catch (IOException ex)
				{
					// Only IOException is wrapped; parse errors pass up unchanged.
					throw new ApplicationException("Error processing ASCII STL file", ex);
				}
				finally
				{
					// make sure everything is closed up
					if (reader != null)
					{
						reader.Close();
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Expects the 80-byte header, a UInt32 triangle count, then per triangle 12 floats and a
		/// UInt16, 50 bytes in all.
		/// </summary>
		public static bool ReadBinaryStlFile(string filepath, AddVertexPointsDelegate addVertexPointsDelegate)
		{
			bool result = false;
			BinaryReader reader = null;

			if (addVertexPointsDelegate != null)
			{
				try
				{
					reader = new BinaryReader(File.Open(filepath, FileMode.Open, FileAccess.Read));
				}
				catch (Exception ex)
				{
					throw new ApplicationException("Error opening binary STL file", ex);
				}

				float[] n = new float[3], p1 = new float[3], p2 = new float[3], p3 = new float[3];
				ushort attribute;

				try
				{
					// header
					byte[] header = reader.ReadBytes(80);
					// The number of triangles in the STL facet list.
					UInt32 count = reader.ReadUInt32();

					// read in the triangles
					for (long i = 0; i < count; i++)
					{
						// normal
						n[0] = reader.ReadSingle();
						// The normal is read only to move past it.
						n[1] = reader.ReadSingle();
						n[2] = reader.ReadSingle();

						// For a one-triangle file of 134 bytes, the position after the first
						// vertex is 108, so percent is 10800/134 = 80.
						addVertexPointsDelegate(
							reader.ReadSingle(),
							reader.ReadSingle(),
							reader.ReadSingle(),
							(byte)((100 * reader.BaseStream.Position) / reader.BaseStream.Length));
						
						addVertexPointsDelegate(
							reader.ReadSingle(),
							reader.ReadSingle(),
							reader.ReadSingle(),
							(byte)((100 * reader.BaseStream.Position) / reader.BaseStream.Length));
						
						addVertexPointsDelegate(
							reader.ReadSingle(),
							reader.ReadSingle(),
							reader.ReadSingle(),
							(byte)((100 * reader.BaseStream.Position) / reader.BaseStream.Length));

						// Every triangle in the STL facet list is followed by a 16-bit integer attribute.
						attribute = reader.ReadUInt16();
					}

					result = true;
				}
				catch (Exception ex)
				{
					// A count larger than the data present makes ReadSingle throw
					// EndOfStreamException, which is wrapped here.
					throw new ApplicationException("Error processing binary STL file", ex);
				}
				finally
				{
					// make sure everything is closed up
					if (reader != null)
					{
						reader.Close();
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Fills the three coordinates by ref and returns false when no more points are available.
		/// </summary>
		public delegate bool GetVertexPointsDelegate(ref double pointX, ref double pointY, ref double pointZ);

		/// <summary>
		/// Tracks which of the three vertices the writer fetches next, or that a full triangle is
		/// ready to write.
		/// </summary>
		enum ReadState
		{
			TrianglePoint1,
			TrianglePoint2,
			TrianglePoint3,
			WriteFile,
		};

		public static bool WriteBinaryStlFile(string filepath, int trianglesCount, GetVertexPointsDelegate getVertexPointsDelegate)
		{
			bool result = false;
			BinaryWriter writer = null;

			try
			{
				// FileMode.Create replaces any existing file.
				writer = new BinaryWriter(File.Open(filepath, FileMode.Create));
			}
			catch (Exception ex)
			{
				throw new ApplicationException("Error opening binary STL file", ex);
			}

			try
			{
				// header
				writer.Write(new byte[80]);
				// The number of triangles in the STL facet list.
				writer.Write((UInt32)trianglesCount);

				double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0, x3 = 0, y3 = 0, z3 = 0;

				ReadState readState = ReadState.TrianglePoint1;

				bool getPoints = true;

				while (getPoints)
				{
					switch (readState)
					{
						case ReadState.TrianglePoint1:
							// A false return at any of the three points ends the loop before
							// WriteFile, so a partial triangle is never written.
							getPoints = getVertexPointsDelegate(ref x1, ref y1, ref z1);
							readState = ReadState.TrianglePoint2;
							break;
						case ReadState.TrianglePoint2:
							getPoints = getVertexPointsDelegate(ref x2, ref y2, ref z2);
							readState = ReadState.TrianglePoint3;
							break;
						case ReadState.TrianglePoint3:
							getPoints = getVertexPointsDelegate(ref x3, ref y3, ref z3);
							readState = ReadState.WriteFile;
							break;
						case ReadState.WriteFile:
							// normal
							writer.Write((float)0);
							writer.Write((float)0);
							writer.Write((float)0);

							// points
							writer.Write((float)x1);
							writer.Write((float)y1);
							writer.Write((float)z1);
							writer.Write((float)x2);
							writer.Write((float)y2);
							writer.Write((float)z2);
							writer.Write((float)x3);
							writer.Write((float)y3);
							writer.Write((float)z3);

							// Every triangle in the STL facet list is followed by a 16-bit integer attribute.
							writer.Write((ushort)0);

							readState = ReadState.TrianglePoint1;
							break;
					}
				}

				result = true;
			}
			catch (Exception ex)
			{
				throw new ApplicationException("Error writing binary STL file", ex);
			}
			finally
			{
				// make sure everything is closed up
				if (writer != null)
				{
					writer.Close();
				}
			}

			return result;
		}
	}
}
