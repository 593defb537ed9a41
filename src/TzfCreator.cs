/*
 * Turns scan files into .tzf output by building argument lists and running a helper executable for
 * each. The static GetCommands family picks a builder by file extension; each builder makes one
 * ConversionCommand per output file, with an input path, an output path not yet on disk, and flag
 * tokens. The AddFlag methods then append more tokens. A TzfCreator built from one command does
 * one of two things: it wraps a Master, which starts the helper through CastorNet.MasterTask,
 * answers its option requests and restarts it once in safe mode after a failure, or, for a .tzf
 * that needs no processing, it copies the file on a thread. Master raises its events on new
 * threads and TzfCreator re-raises them with itself as sender; the done event clears the creator's
 * master reference.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;


namespace Tzf.Net
{
	/// <summary>
	/// Part of the FlsOptions byte image that Master exchanges with the helper. With explicit
	/// offsets, the one-byte Enable takes an 8-byte slot so each double starts on an 8-byte
	/// boundary, and the block ends at byte 32, where FlsOptions puts its next field.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Pack = 8)]
	[Serializable]
	
public struct gps
	{
		[FieldOffset(0)]
		public byte Enable;
		[FieldOffset(8)]
		public double X;
		[FieldOffset(16)]
		public double Y;
		[FieldOffset(24)]
		public double Z;
	}
	
	/// <summary>
	/// Decoded from, and encoded back into, the raw bytes of an Ask_FLS_Options message, so the
	/// offsets fix which bytes each field is read from and written to. Moving or resizing a field
	/// changes that image. Each byte field takes its own 8-byte slot after the 32-byte gps block.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Pack = 8)]
	[Serializable]
	
public struct FlsOptions
	{
		[FieldOffset(0)]
		public gps GPSInfo;
		[FieldOffset(32)]
		public byte UseTilt;
		[FieldOffset(40)]
		public byte UseColor;
		[FieldOffset(48)]
		public byte ApplyHistogramEqualization;
		[FieldOffset(56)]
		public byte ForceFullScan;
	}
	
	/// <summary>
	/// Nested at offset 0 of ZFFilter; Min and Max are floats, yet each starts on an 8-byte slot.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Pack = 8)]
	[Serializable]
	
public struct intensity
	{
		[FieldOffset(0)]
		public byte Enable;
		[FieldOffset(8)]
		public float Min;
		[FieldOffset(16)]
		public float Max;
		
		/// <summary>
		/// Private, so other code cannot call it; a value made with new intensity(), or as a field
		/// of a fresh ZFFilter, has every field zero rather than these defaults. The same holds for
		/// range, mixedPixel and angularFilter.
		/// </summary>
		private intensity(float min = 0, float max = 100, byte enable = 1)
		{
			Enable = enable;
			Min = min;
			Max = max;
		}
	}
	
	[StructLayout(LayoutKind.Explicit, Pack = 8)]
	[Serializable]
	
public struct range
	{
		[FieldOffset(0)]
		public byte Enable;
		[FieldOffset(8)]
		public float Min;
		[FieldOffset(16)]
		public float Max;
		
		private range(float min = 0, float max = 1000, byte enable = 1)
		{
			Enable = enable;
			Min = min;
			Max = max;
		}
	}
	
	[StructLayout(LayoutKind.Explicit, Pack = 8)]
	[Serializable]
	
public struct mixedPixel
	{
		[FieldOffset(0)]
		public byte Enable;
		[FieldOffset(8)]
		public uint Pixel;
		[FieldOffset(16)]
		public double Angle;
		
		private mixedPixel(uint pixel = 6, double angle = 2, byte enable = 1)
		{
			Enable = enable;
			Pixel = pixel;
			Angle = angle;
		}
	}
	
	[StructLayout(LayoutKind.Explicit, Pack = 8)]
	[Serializable]
	
public struct angularFilter
	{
		[FieldOffset(0)]
		public byte Enable;
		[FieldOffset(8)]
		public double BottomAngle;
		
		private angularFilter(double angle = 25, byte enable = 1)
		{
			Enable = enable;
			BottomAngle = angle;
		}
	}
	
	/// <summary>
	/// Byte image of an Ask_ZF_Filter message. Every offset is explicit, so growing a nested struct
	/// can make it overlap the block after it unless the later offsets move too.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Pack = 8)]
	[Serializable]
	
public struct ZFFilter
	{
		[FieldOffset(0)]
		public intensity Intensity;
		[FieldOffset(24)]
		public range Range;
		[FieldOffset(48)]
		public mixedPixel MixedPixel;
		[FieldOffset(72)]
		public angularFilter AngularFilter;
		[FieldOffset(88)]
		public byte RemoveEdge;
		[FieldOffset(96)]
		public byte RemoveIsolatedPoint;
		[FieldOffset(104)]
		public byte RemoveBadLines;
		[FieldOffset(112)]
		public byte RemoveRangeJumps;
		[FieldOffset(120)]
		public byte RemoveTiltJumps;
	}

	/// <summary>
	/// These are the only statuses given to OnConversionDoneEvent. A lost helper becomes SlaveLost,
	/// every other error code except success becomes UnkownError.
	/// </summary>
	public enum Result
	{
		Ok,
		SlaveLost,
		UnkownError
	}

	/// <summary>
	/// Values of CastorNet.DataMessage.code as Master casts them. Only the two Ask codes get a
	/// reply built from an option struct; the others are returned as received.
	/// </summary>
	public enum DataCode : long
	{
		Transform = 0,
		Ask_ZF_Filter = 1,
		Ask_FLS_Options = 2,
		Cancel = 3
	}

	public delegate void OnConversionDoneDelegate(
	TzfCreator importer, Result status);

	public delegate void StringMessageDelegate(
	TzfCreator importer, string message);

	public delegate void ProgressDelegate(
	TzfCreator importer, float percentage);

	/// <summary>
	/// Handlers get the options decoded from the helper's request and return the options to send
	/// back; returning the argument unchanged leaves them as received.
	/// </summary>
	public delegate FlsOptions OnFlsOptionRequestDelegate(
	TzfCreator importer, FlsOptions options);

	public delegate ZFFilter OnZfsOptionRequestDelegate(
	TzfCreator importer, ZFFilter options);

    /// <summary>
    /// One helper invocation. Params yields Inpath, Outpath, then the added tokens in the order Add
    /// was called, and Master passes that array to MasterTask as its arguments.
    /// </summary>
    public class ConversionCommand
    {
        public ConversionCommand(string inpath, string outpath)
        {
            Inpath = inpath;
            Outpath = outpath;
        }

        public string Inpath { get; set; }
        public string Outpath { get; set; }

        List<string> mArgs = new List<string>();
        /// <summary>
        /// Repeats are not checked here; callers that must avoid a duplicate test CommandContains
        /// first, as AddFlag_NoColor does.
        /// </summary>
        public void Add(string str)
        {
            mArgs.Add(str);
        }
        /// <summary>
        /// Builds a new array on each call, so editing the result leaves the command as it was;
        /// Inpath and Outpath are read at call time.
        /// </summary>
        public string[] Params()
        {
            List<string> s = new List<string>() { Inpath, Outpath };
            return s.Concat(mArgs).ToArray();
        }
    }

    /// <summary>
    /// One instance runs one command and reports through its events with itself as sender. Commands
    /// are built first with the static methods.
    /// </summary>
    public class TzfCreator
    {
        /* Events */
        public event StringMessageDelegate OnLogEvent;

        public event StringMessageDelegate OnStringEvent;

        public event ProgressDelegate OnProgressEvent;

        public event OnFlsOptionRequestDelegate OnFlsOptionEvent;

        public event OnZfsOptionRequestDelegate OnZfsOptionEvent;

        public event OnConversionDoneDelegate OnConversionDoneEvent;

        /* class */
        private Master master;

        /// <summary>
        /// Tokens ending in '=' are joined with a value, for example TokenFileoffset + 1024 gives
        /// "-fileoffset=1024". The others are added as whole elements, which is the only form
        /// CommandContains can match.
        /// </summary>
        static readonly string TokenProjection = "-projection";
        static readonly string TokenSpeckle = "-speckle";
        static readonly string TokenFileoffset = "-fileoffset=";
        static readonly string TokenScanindex = "-scanindex=";
        static readonly string TokenCompression = "-compression=";
        static readonly string TokenKeepfiles = "-keepfiles";
        static readonly string TokenNoColor = "-noColor";
        static readonly string TokenFastColor = "-fastColor";

        private bool isTZF(string file)
        {
            // Lowercased before comparing, as _GetCommands does, so ".TZF" matches too.
            return Path.GetExtension(file).ToLower() == ".tzf";
        }

        ~TzfCreator()
        {
        }

        /// <summary>
        /// Example: infile "C:\in\site.ptx" and folder "D:\out" give "D:\out\site.tzf"; if that
        /// file exists, "D:\out\site (2).tzf", then "(3)", and so on. Only files already on disk
        /// are checked, and the returned name is not reserved.
        /// </summary>
        static private String GenerateOutFileName(String aDestinationFolder, String infile)
        {
            string newFileName = Path.Combine(aDestinationFolder, Path.GetFileNameWithoutExtension(infile) + ".tzf");
            int i = 2;
            while (File.Exists(newFileName))
            {
                newFileName = Path.Combine(aDestinationFolder, Path.GetFileNameWithoutExtension(infile) + " (" + i + ")" + ".tzf");
                i++;
            }
            return Path.GetFullPath(newFileName);
        }

        /// <summary>
        /// Same search with a number suffix: number 2 gives "site_2.tzf", then "site_2 (2).tzf" if
        /// that is taken.
        /// </summary>
        static private String GenerateOutFileName(String aDestinationFolder, String infile, int number)
        {
            string newFileName = Path.Combine(aDestinationFolder, Path.GetFileNameWithoutExtension(infile) + "_" + number + ".tzf");
            int i = 2;
            while (File.Exists(newFileName))
            {
                newFileName = Path.Combine(aDestinationFolder, Path.GetFileNameWithoutExtension(infile) + "_" + number + " (" + i + ")" + ".tzf");
                i++;
            }
            return Path.GetFullPath(newFileName);
        }

        /// <summary>
        /// Paths are made absolute here. For a .tzf input, the file-name queries decide whether the
        /// helper has any work. For example, an input that is already colorized, whose
        /// NeedFilteringFromFilename is false and that is tilt-compensated needs none, so no Master
        /// is made and StartImport copies it to OutputFile. A -noColor token in the command removes
        /// color as a reason to convert.
        /// </summary>
        public TzfCreator(ConversionCommand command)
        {
            this.InputFile = Path.GetFullPath(command.Inpath);
            this.OutputFile = Path.GetFullPath(command.Outpath);

            Boolean needConversion = true;
            if (isTZF(this.InputFile))
            {
                TZF.Net.TZFImporter.eTiltCompensationStatus tiltStatus = TZF.Net.TZFImporter.GetTiltCompensationStatusFromFileName(this.InputFile);
                Boolean reprojected = TZF.Net.TZFImporter.HasBeenReprojectedFromFilename(this.InputFile);
                Boolean colorAvailable = TZF.Net.TZFImporter.IsColorAvailableForMappingFromFileName(this.InputFile);
                Boolean colorized = TZF.Net.TZFImporter.HasColorFromFilename(this.InputFile);
                Boolean filtered = TZF.Net.TZFImporter.NeedFilteringFromFilename(this.InputFile);

                // Tilt work is needed only when no compensation is recorded and the file has not
                // been reprojected.
                Boolean needTiltComp = tiltStatus == TZF.Net.TZFImporter.eTiltCompensationStatus.NoCompensation && !reprojected;
                Boolean needColor = !DoNotColorizeFlag(command) && !colorized && colorAvailable;

                if (!filtered && !needTiltComp && !needColor)
                {
                    needConversion = false;
                }
            }


            if (needConversion)
            {
                // The Master only sets up the helper; StartImport starts it after these handlers
                // are attached.
                this.master = new Master(command);
                this.master.OnLogEvent += new Master.OnStringDelegate(this.master_OnLogEvent);
                this.master.OnStringEvent += new Master.OnStringDelegate(this.master_OnStringEvent);
                this.master.OnProgressEvent += new Master.ProgressDelegate(this.master_OnProgressEvent);
                this.master.OnFlsOptionEvent += new Master.OnFlsOptionRequestDelegate(this.master_OnFlsOptionEvent);
                this.master.OnZfsOptionEvent += new Master.OnZfsOptionRequestDelegate(this.master_OnZfsOptionEvent);
                this.master.OnJobDoneEvent += new Master.OnJobDoneDelegate(this.master_OnJobDoneEvent);
            }
            else
            {
                this.master = null;
            }
        }

        /// <summary>
        /// Detaches the creator from its Master so events stop reaching the creator's subscribers;
        /// the helper itself is not cancelled here. Once the done event has run, master is already
        /// null and this does nothing.
        /// </summary>
        public void UnRef()
        {
            // Read once: the done event clears master on its own thread.
            Master running = this.master;
            if (running != null)
            {
                // A fresh delegate removes the earlier one because delegates compare equal by
                // target and method.
                running.OnLogEvent -= new Master.OnStringDelegate(this.master_OnLogEvent);
                running.OnStringEvent -= new Master.OnStringDelegate(this.master_OnStringEvent);
                running.OnProgressEvent -= new Master.ProgressDelegate(this.master_OnProgressEvent);
                running.OnFlsOptionEvent -= new Master.OnFlsOptionRequestDelegate(this.master_OnFlsOptionEvent);
                running.OnZfsOptionEvent -= new Master.OnZfsOptionRequestDelegate(this.master_OnZfsOptionEvent);
                running.OnJobDoneEvent -= new Master.OnJobDoneDelegate(this.master_OnJobDoneEvent);
                this.master = null;
            }
        }

        /// <summary>
        /// Here needColor ignores -noColor, which the new command cannot hold yet, and -noColor is
        /// added whenever color is already present or not available. Any exception, including one
        /// from GenerateOutFileName, yields an empty list, since the command is added only at the
        /// end.
        /// </summary>
        private static List<ConversionCommand> GetTZFCommand(string inFile, string destinationFolder)
        {
            List<ConversionCommand> commands = new List<ConversionCommand>();
            try
            {
                ConversionCommand command = new ConversionCommand(inFile, GenerateOutFileName(destinationFolder, inFile));

                TZF.Net.TZFImporter.eTiltCompensationStatus tiltStatus = TZF.Net.TZFImporter.GetTiltCompensationStatusFromFileName(inFile);
                Boolean reprojected = TZF.Net.TZFImporter.HasBeenReprojectedFromFilename(inFile);
                Boolean colorAvailable = TZF.Net.TZFImporter.IsColorAvailableForMappingFromFileName(inFile);
                Boolean colorized = TZF.Net.TZFImporter.HasColorFromFilename(inFile);
                Boolean filtered = TZF.Net.TZFImporter.NeedFilteringFromFilename(inFile);

                var needTiltComp = tiltStatus == TZF.Net.TZFImporter.eTiltCompensationStatus.NoCompensation && !reprojected;
                var needColor = !colorized && colorAvailable;

                if (filtered)
                {
                    command.Add(TokenSpeckle);
                }
                if (needTiltComp)
                {
                    command.Add(TokenProjection);
                }
                if (!needColor)
                {
                    command.Add(TokenNoColor);
                }

                commands.Add(command);
            }
            catch { }
            return commands;
        }

        /// <summary>
        /// Makes one command per scan offset reported for the file, each with -fileoffset set to
        /// that offset. With several scans, outputs are numbered from 1 in offset order
        /// (site_1.tzf, site_2.tzf); with one scan the plain name is used. If an exception occurs
        /// mid-loop, the commands already built are returned.
        /// </summary>
        private static List<ConversionCommand> GetPTXCommand(string inFile, string destinationFolder)
        {
            List<ConversionCommand> commands = new List<ConversionCommand>();
            try
            {
                List<long> scanoffset = GridImporter.utils.GetPTXFileOffset(inFile);
                int i = 0;
                foreach (long s in scanoffset)
                {
                    ConversionCommand command = new ConversionCommand(inFile, scanoffset.Count > 1 ?
                        GenerateOutFileName(destinationFolder, inFile, ++i) :
                        GenerateOutFileName(destinationFolder, inFile));
                    command.Add(TokenProjection);
                    command.Add(TokenFileoffset + s);
                    commands.Add(command);
                }
            }
            catch { }
            return commands;
        }

        /// <summary>
        /// Scan indexes passed to the helper start at 0, while file numbers start at 1: three scans
        /// give site_1.tzf with -scanindex=0 up to site_3.tzf with -scanindex=2. A scan count of 0
        /// or less yields an empty list.
        /// </summary>
        private static List<ConversionCommand> GetE57Command(string inFile, string destinationFolder)
        {
            List<ConversionCommand> commands = new List<ConversionCommand>();
            try
            {
                int scanCount = GridImporter.utils.GetNumberOfScan(inFile);
                for (int i = 0; i < scanCount; i++)
                {
                    ConversionCommand command = new ConversionCommand(inFile, scanCount > 1 ?
                        GenerateOutFileName(destinationFolder, inFile, i + 1) :
                        GenerateOutFileName(destinationFolder, inFile));
                    command.Add(TokenProjection);
                    command.Add(TokenScanindex + i);
                    commands.Add(command);
                }
            }
            catch { }
            return commands;
        }
        /// <summary>
        /// Each file listed in the project is named after its parent folder.
        /// Path.GetFileNameWithoutExtension on that folder path gives the folder name, so
        /// "…/Scan7/x.rcp" becomes "Scan7.tzf". Files whose folders share a name are numbered as
        /// the scans of one file are, "Scan7_1.tzf", "Scan7_2.tzf", so that none overwrites another.
        /// </summary>
        private static List<ConversionCommand> GetRSPCommand(string inFile, string destinationFolder)
        {
            List<ConversionCommand> commands = new List<ConversionCommand>();
            try
            {
                List<string> rcpFiles = GridImporter.utils.GetRSPFileList(inFile);
                foreach (string f in rcpFiles)
                {
                    String scanFolder = Directory.GetParent(Path.GetFullPath(f)).FullName;
                    // Counts the listed files whose parent folder has the same name as this one,
                    // wherever those folders are; IndexOf gives this file's place among them, so
                    // numbering follows list order.
                    List<string> sameName = rcpFiles.FindAll(g => Path.GetFileNameWithoutExtension(Directory.GetParent(Path.GetFullPath(g)).FullName) == Path.GetFileNameWithoutExtension(scanFolder));
                    // The command's input is the listed file itself, not the project file, and no
                    // offset or index token is added.
                    ConversionCommand command = new ConversionCommand(f, sameName.Count > 1 ?
                        GenerateOutFileName(destinationFolder, scanFolder, sameName.IndexOf(f) + 1) :
                        GenerateOutFileName(destinationFolder, scanFolder));
                    command.Add(TokenProjection);
                    commands.Add(command);
                }
            }
            catch { }
            return commands;
        }

        /// <summary>
        /// Handles every extension without its own builder. With no try block, an exception from
        /// naming the output reaches the caller instead of giving an empty list.
        /// </summary>
        private static List<ConversionCommand> GetDefaultCommand(string inFile, String destinationFolder)
        {
            List<ConversionCommand> commands = new List<ConversionCommand>();
            ConversionCommand command = new ConversionCommand(inFile, GenerateOutFileName(destinationFolder, inFile));
            command.Add(TokenProjection);

            commands.Add(command);
            return commands;
        }

        public enum CompresstionLevel
        {
            Smallest,
            Fastest,
            Normal,
            Lossless,
            NoCompression,
            OriginalCompression,
        }

        /// <summary>
        /// Built anew on each access; each enum member maps to its own name, so the token reads for
        /// example "-compression=Lossless". A value outside the enum makes the lookup in
        /// GetCommands throw KeyNotFoundException.
        /// </summary>
        private static Dictionary<CompresstionLevel, String> CompressionLevels
        {
            get
            {
                Dictionary<CompresstionLevel, String> s = new Dictionary<CompresstionLevel, String>();
                s[CompresstionLevel.Fastest] = "Fastest";
                s[CompresstionLevel.Lossless] = "Lossless";
                s[CompresstionLevel.NoCompression] = "NoCompression";
                s[CompresstionLevel.Normal] = "Normal";
                s[CompresstionLevel.OriginalCompression] = "OriginalCompression";
                s[CompresstionLevel.Smallest] = "Smallest";
                return s;
            }
        }

        /// <summary>
        /// The compression token goes after the builder's own tokens on every command, .tzf inputs
        /// included. An empty list from a builder stays empty.
        /// </summary>
        public static List<ConversionCommand> GetCommands(string inFile, string destinationFolder, CompresstionLevel aCompressionLevel)
        {
            List<ConversionCommand> commands = _GetCommands(inFile, destinationFolder);
            foreach (ConversionCommand c in commands)
            {
                c.Add(TokenCompression + CompressionLevels[aCompressionLevel]);
            }
            return commands;
        }

        public static List<ConversionCommand> GetCommands(string inFile, string destinationFolder)
        {
            return GetCommands(inFile, destinationFolder, CompresstionLevel.Normal);
        }

        /// <summary>
        /// Appends -keepfiles to each command with no check for one already present, and returns
        /// the same list it was given.
        /// </summary>
        public static List<ConversionCommand> AddFlag_PreserveOriginalFiles(List<ConversionCommand> commands)
        {
            foreach (ConversionCommand command in commands)
            {
                command.Add(TokenKeepfiles);
            }
            return commands;
        }

        /// <summary>
        /// Matches whole elements, case-sensitively, and the input and output paths are among them.
        /// A prefix such as "-compression=" never matches an element like "-compression=Normal".
        /// </summary>
        static Boolean CommandContains(ConversionCommand command, string token)
        {
            return command.Params().Contains(token);
        }

        static Boolean DoNotColorizeFlag(ConversionCommand command)
        {
            return CommandContains(command, TokenNoColor);
        }

        /// <summary>
        /// Only a -noColor added before the TzfCreator is built is seen by the constructor's .tzf
        /// check. The list is changed in place and returned.
        /// </summary>
        public static List<ConversionCommand> AddFlag_NoColor(List<ConversionCommand> commands)
        {
            foreach (ConversionCommand command in commands)
            {
                if (!DoNotColorizeFlag(command))
                {
                    command.Add(TokenNoColor);
                }
            }
            return commands;
        }

        /// <summary>
        /// Adds -fastColor at most once per command and returns the same list.
        /// </summary>
        public static List<ConversionCommand> AddFlag_FastColor(List<ConversionCommand> commands)
        {
            foreach (ConversionCommand command in commands)
            {
                if (!CommandContains(command, TokenFastColor))
                {
                    command.Add(TokenFastColor);
                }
            }
            return commands;
        }

        /// <summary>
        /// Dispatch uses the lower-cased extension, so ".E57" goes the same way as ".e57"; fls,
        /// zfs, tzs and any other extension take the default builder.
        /// </summary>
        private static List<ConversionCommand> _GetCommands(string inFile, string destinationFolder)
        {
            if (Path.GetExtension(inFile).ToLower() == ".tzf")
            {
                return GetTZFCommand(inFile, destinationFolder);
            }
            else if (Path.GetExtension(inFile).ToLower() == ".ptx")
            {
                return GetPTXCommand(inFile, destinationFolder);
            }
            else if (Path.GetExtension(inFile).ToLower() == ".e57")
            {
                return GetE57Command(inFile, destinationFolder);
            }
            else if (Path.GetExtension(inFile).ToLower() == ".rsp")
            {
                return GetRSPCommand(inFile, destinationFolder);
            }
            else
            {
                return GetDefaultCommand(inFile, destinationFolder);
            }
        }

        /// <summary>
        /// This runs on its own thread so the async start returns at once. Done is always raised,
        /// through finally, with UnkownError if the copy fails. Progress is reported as 0 and then
        /// 100, a percentage as the helper reports it.
        /// </summary>
        private System.Threading.Thread CopyTZF(string inFile, string outFile)
        {
            System.Threading.Thread copy = new System.Threading.Thread(() =>
            {
                Result r = Result.Ok;
                try
                {
                    master_OnProgressEvent(0);
                    var outDir = Path.GetDirectoryName(outFile);
                    // Creates the output folder if it is missing, so a copy into a new folder
                    // works as a conversion would.
                    if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir);

                    // Overwrite is allowed, so an existing OutputFile is replaced.
                    File.Copy(inFile, outFile, true);
                    master_OnProgressEvent(100);
                }
                catch
                {
                    r = Result.UnkownError;
                }
                finally
                {
                    // The done handler also sets master to null, which on this path it already is.
                    master_OnJobDoneEvent(r);
                }
            }
            );
            copy.Start();
            return copy;
        }

        /// <summary>
        /// Called on a thread that Master starts for each message, so subscribers can be called
        /// from several threads at once.
        /// </summary>
        private void master_OnStringEvent(string message)
        {
            if (this.OnStringEvent != null)
            {
                this.OnStringEvent.Invoke(this, message);
            }
        }

        /// <summary>
        /// Clears master after the subscribers return, so later Cancel and UnRef calls do nothing,
        /// and a later StartImport on a non-.tzf input throws. The copy thread also calls this
        /// directly.
        /// </summary>
        private void master_OnJobDoneEvent(Result result)
        {
            if (this.OnConversionDoneEvent != null)
            {
                this.OnConversionDoneEvent.Invoke(this, result);
            }
            this.master = null;
        }

        /// <summary>
        /// Lower-case extensions without dots, in a new array on each access; fls, zfs and tzs go
        /// through GetDefaultCommand.
        /// </summary>
        public static string[] SupportedFileType
        {
            get
            {
                var s = new List<string>();
                s.Add("tzf");
                s.Add("ptx");
                s.Add("fls");
                s.Add("zfs");
                s.Add("e57");
                s.Add("rsp");
                s.Add("tzs");
                return s.ToArray();
            }
        }

        /// <summary>
        /// Reads master once because the done event may null it on another thread. Nothing happens
        /// once the job has been reported done or when no Master exists, so a .tzf copy cannot be
        /// cancelled.
        /// </summary>
        public void Cancel(bool aKillTask = false)
        {
            Master running = this.master;
            if (running != null)
            {
                running.Cancel(aKillTask);
            }
        }

        public string InputFile { get; private set; }

        public string OutputFile { get; private set; }

        /// <summary>
        /// master is null when the constructor found no work, or after the done event or UnRef
        /// cleared it; a .tzf input is then copied and anything else throws. In sync mode the call
        /// blocks until the helper or the copy thread finishes, and on the copy path the done event
        /// has been raised before Join returns.
        /// </summary>
        private void StartImport(Boolean aIsAsync)
        {
            if (this.master != null)
            {
                this.master.StartJob();
                if (!aIsAsync)
                {
                    this.master.WaitJobDone();
                }
            }
            else if (this.isTZF(this.InputFile))
            {
                System.Threading.Thread copy = CopyTZF(this.InputFile, this.OutputFile);
                if (!aIsAsync)
                {
                    copy.Join();
                }
            }
            else
            {
                throw new System.Exception("Invalid file");
            }
        }
        public void StartImportAsync()
        {
            StartImport(true);
        }

        public void StartImportSync()
        {
            StartImport(false);
        }

        private void master_OnLogEvent(string message)
        {
            if (this.OnLogEvent != null)
            {
                this.OnLogEvent.Invoke(this, message);
            }
        }

        /// <summary>
        /// With several subscribers, all of them run and the last one's return value goes back to
        /// the helper; with none, the helper gets its own options back.
        /// </summary>
        private ZFFilter master_OnZfsOptionEvent(ZFFilter options)
        {
            if (this.OnZfsOptionEvent != null)
            {
                return this.OnZfsOptionEvent.Invoke(this, options);
            }
            return options;
        }

        /// <summary>
        /// CopyTZF calls this directly from its own thread, with 0 and then 100.
        /// </summary>
        private void master_OnProgressEvent(float percentage)
        {
            if (this.OnProgressEvent != null)
            {
                this.OnProgressEvent.Invoke(this, percentage);
            }
        }

        /// <summary>
        /// As with the filter request, the last subscriber's return value is used, and the options
        /// are echoed when there is none.
        /// </summary>
        private FlsOptions master_OnFlsOptionEvent(FlsOptions options)
        {
            if (this.OnFlsOptionEvent != null)
            {
                return this.OnFlsOptionEvent.Invoke(this, options);
            }
            return options;
        }

    }

    /// <summary>
    /// Owns one CastorNet.MasterTask at a time, running ConvertToTZFApp.exe from the current
    /// executable's folder. Task callbacks become this class's events, option requests are answered
    /// through OnFlsOptionEvent and OnZfsOptionEvent, and ManageEnding chooses between a single
    /// safe-mode restart and reporting the result.
    /// </summary>
    internal class Master
    {
        /// <summary>
        /// Appended to the stored arguments when the job restarts; isSafeMode stops a second
        /// restart.
        /// </summary>
        private static readonly String TokenSafeMode = "-safemode";
        /* Events */
        internal delegate void OnStringDelegate(string message);

        internal delegate void OnConversionDoneDelegate(
        int status);

        internal delegate void OnJobDoneDelegate(Result result);

        internal delegate void ProgressDelegate(
        float percentage);

        internal delegate FlsOptions OnFlsOptionRequestDelegate(FlsOptions options);

        internal delegate ZFFilter OnZfsOptionRequestDelegate(ZFFilter options);

        /// <summary>
        /// Asked when the helper connection is lost on the first run; its answer decides whether
        /// the loss counts as success.
        /// </summary>
        internal delegate SlaveLostAction OnSlaveLostDelegate();

        internal enum SlaveLostAction
        {
            RestartInSafeMode,
            StopAndSignalSuccess,
        }


        ~Master()
        {
        }

        /// <summary>
        /// The subscriber's result replaces the options; with no subscriber they go back unchanged.
        /// </summary>
        private FlsOptions GetFlsOptions(FlsOptions options)
        {
            if (this.OnFlsOptionEvent != null)
            {
                return this.OnFlsOptionEvent.Invoke(options);
            }
            return options;
        }

        private ZFFilter GetZfsOptions(ZFFilter options)
        {
            if (this.OnZfsOptionEvent != null)
            {
                return this.OnZfsOptionEvent.Invoke(options);
            }
            return options;
        }

        /* class */
        private CastorNet.MasterTask mTask;
        /// <summary>
        /// Copy of the command's arguments, kept for building the restarted task; a restart appends
        /// -safemode to it.
        /// </summary>
        private List<string> mArgs;
        /// <summary>
        /// Set by Cancel and never cleared, so any later ending is reported instead of restarting
        /// the job.
        /// </summary>
        private Boolean mIsCancelled;
        /// <summary>
        /// The helper is set up but not started; StartJob starts it.
        /// </summary>
        public Master(ConversionCommand command)
        {
            mArgs = new List<string>(command.Params());
            mTask = GetMaster(command.Params());

            Log("Master(" + command.Inpath + ", " + command.Outpath);
        }

        /// <summary>
        /// Cancelled is set before the helper is killed, so the ending that follows is reported
        /// instead of starting a safe-mode restart. A task already disposed by an earlier Cancel
        /// has nothing more to end.
        /// </summary>
        public void Cancel(Boolean aKillTask = false)
        {
            Log("[Cancel] Cancel conversion");
            mIsCancelled = true;
            if (mTask == null)
            {
                return;
            }

            // KillSlave runs whatever aKillTask is. Without aKillTask the task object and its
            // handlers stay, so any ending it reports still reaches ManageEnding, where
            // mIsCancelled turns it into a reported result.
            mTask.KillSlave();
            // Only with aKillTask is the task disposed and set to null. After that, StartJob
            // would dereference null.
            if (aKillTask)
            {
                mTask.Dispose();
            mTask.OnDataMessage -= mTask_OnDataMessage;
            mTask.OnLogMessage -= mTask_OnLogMessage;
            mTask.OnSendReceiveData -= mTask_OnSendReceiveData;
            mTask.OnSlaveError -= mTask_OnSlaveError;
            mTask.OnSlaveJobDone -= mTask_OnSlaveJobDone;
            mTask.OnSlaveLost -= mTask_OnSlaveLost;
            mTask.OnSlaveProgress -= mTask_OnSlaveProgress;
            mTask.OnSlaveStdOut -= mTask_OnSlaveStdOut;
            mTask.OnStringMessage -= mTask_OnStringMessage;
            mTask = null;
            }
        }

        internal event Master.OnStringDelegate OnLogEvent;

        internal event Master.OnStringDelegate OnStringEvent;

        internal event Master.OnJobDoneDelegate OnJobDoneEvent;

        internal event Master.ProgressDelegate OnProgressEvent;

        internal event Master.OnFlsOptionRequestDelegate OnFlsOptionEvent;

        internal event Master.OnZfsOptionRequestDelegate OnZfsOptionEvent;

        internal event Master.OnSlaveLostDelegate OnSlaveEvent;

        /// <summary>
        /// The helper path is the running executable's directory plus "\ConvertToTZFApp.exe",
        /// joined with a backslash. All nine task callbacks are wired here, and Cancel removes the
        /// same set.
        /// </summary>
        private CastorNet.MasterTask GetMaster(string[] args)
        {
            CastorNet.MasterTask task = new CastorNet.MasterTask(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\ConvertToTZFApp.exe", args);
            task.OnDataMessage += mTask_OnDataMessage;
            task.OnLogMessage += mTask_OnLogMessage;
            task.OnSendReceiveData += mTask_OnSendReceiveData;
            task.OnSlaveError += mTask_OnSlaveError;
            task.OnSlaveJobDone += mTask_OnSlaveJobDone;
            task.OnSlaveLost += mTask_OnSlaveLost;
            task.OnSlaveProgress += mTask_OnSlaveProgress;
            task.OnSlaveStdOut += mTask_OnSlaveStdOut;
            task.OnStringMessage += mTask_OnStringMessage;
            return task;
        }

        /// <summary>
        /// Each call starts its own thread, so Log returns at once, messages keep no order, and
        /// handlers may run concurrently. The handler list is read when the thread runs, not when
        /// Log is called.
        /// </summary>
        private void Log(String s)
        {
            (new System.Threading.Thread(() =>
                                        {
                                            this.OnLogEvent?.Invoke(s);
                                        }
            )).Start();
        }

        /// <summary>
        /// As with Log, a report of 40 may reach subscribers after a report of 50.
        /// </summary>
        private void Progress(float percentage)
        {
            (new System.Threading.Thread(() =>
                                        {
                                            this.OnProgressEvent?.Invoke(percentage);
                                        }
            )).Start();
        }

        /// <summary>
        /// The done event runs on its own thread, after the task callback that caused it has
        /// returned.
        /// </summary>
        private void JobDone(Result result)
        {
            (new System.Threading.Thread(() =>
                                        {
                                            this.OnJobDoneEvent?.Invoke(result);
                                        }
            )).Start();
        }


        /// <summary>
        /// Helper strings and helper standard output both go to OnStringEvent.
        /// </summary>
        private void mTask_OnStringMessage(String str)
        {
            (new System.Threading.Thread(() =>
                                        {
                                            this.OnStringEvent?.Invoke(str);
                                        }
                                    )
            ).Start();
        }

        private void mTask_OnSlaveStdOut(String str)
        {
            (new System.Threading.Thread(() =>
            {
                this.OnStringEvent?.Invoke(str);
            })).Start();
        }

        private void mTask_OnSlaveProgress(Single progress)
        {
            Progress(progress);
        }

        /// <summary>
        /// Set when the first restart begins; after that every ending is reported, and a lost
        /// connection is not offered to OnSlaveEvent.
        /// </summary>
        private bool isSafeMode;

        /// <summary>
        /// Example: on the first run, a handler answering StopAndSignalSuccess makes the loss
        /// report Ok. Any other answer, or no handler, treats it as ConnectionLost, which restarts
        /// in safe mode unless cancelled. In safe mode the loss is reported as SlaveLost.
        /// </summary>
        private void mTask_OnSlaveLost()
        {
            Log("[SlaveLostEvent]");
            if (!isSafeMode)
            {
                if (OnSlaveEvent != null)
                {
                    var ret = OnSlaveEvent.Invoke();
                    if (ret == SlaveLostAction.StopAndSignalSuccess)
                    {
                        JobDone(GetResultFromError(CastorNet.ErrorCode.Success));
                    }
                    else
                    {
                        ManageEnding(CastorNet.ErrorCode.ConnectionLost);
                    }
                }
                else
                {
                    ManageEnding(CastorNet.ErrorCode.ConnectionLost);
                }
            }
            else
            {
                ManageEnding(CastorNet.ErrorCode.ConnectionLost);
            }
        }

        /// <summary>
        /// A restart happens only for a real failure on the first run. Cancel requests, success, or
        /// a second failure report the result. The old task, which has ended, is disposed and
        /// replaced; its handlers stay, since it reports no second ending.
        /// </summary>
        private void ManageEnding(CastorNet.ErrorCode aExitCode)
        {
            // Example: the first run ends with Error and no cancel, so the helper restarts with
            // -safemode; if that run also ends with Error, isSafeMode is set and UnkownError is
            // reported.
            if (!mIsCancelled && aExitCode != CastorNet.ErrorCode.Cancel && aExitCode != CastorNet.ErrorCode.Success && !isSafeMode)
            {
                Log("[Restarting TZF in safe mode]");
                isSafeMode = true;
                mArgs.Add(TokenSafeMode);
                mTask.Dispose();
                // GetMaster wires the new task to the same handlers, so its ending comes back
                // here.
                mTask = GetMaster(mArgs.ToArray());
                mTask.StartJob();
                Log("[Safe mode started]");
            }
            else
            {
                JobDone(GetResultFromError(aExitCode));
            }
        }

        private void mTask_OnSlaveJobDone(CastorNet.ErrorCode aExitCode)
        {
            Log("[SlaveJobDoneEvent] " + aExitCode.ToString());
            ManageEnding(aExitCode);
        }

        /// <summary>
        /// Normal endings and errors both go to ManageEnding; the message is only logged.
        /// </summary>
        private void mTask_OnSlaveError(CastorNet.ErrorCode aExitCode, String message)
        {
            Log("[SlaveErrorEvent] " + aExitCode.ToString() + message);
            ManageEnding(aExitCode);
        }

        /// <summary>
        /// Called when the helper asks for data; the returned message is the reply. For the two
        /// option requests, message.data is decoded into the struct, passed through the
        /// subscribers, and the possibly changed struct is encoded into a new message with the same
        /// code. Data shorter than the struct makes RawDeserialize throw.
        /// </summary>
        private CastorNet.DataMessage mTask_OnSendReceiveData(CastorNet.DataMessage message)
        {
            Log($"[SendReceiveDataMessageEvent] {(DataCode)message.code}");
            switch ((DataCode)message.code)
            {
                case DataCode.Ask_FLS_Options:
                    {
                        FlsOptions flsOptions = StructTools.RawDeserialize<FlsOptions>(message.data);
                        CastorNet.DataMessage returnMessage = new CastorNet.DataMessage();
                        returnMessage.data = StructTools.RawSerialize(GetFlsOptions(flsOptions));
                        returnMessage.code = message.code;
                        return returnMessage;
                    }
                case DataCode.Ask_ZF_Filter:
                    {
                        ZFFilter zfsOptions = StructTools.RawDeserialize<ZFFilter>(message.data);
                        CastorNet.DataMessage returnMessage = new CastorNet.DataMessage();
                        returnMessage.data = StructTools.RawSerialize(GetZfsOptions(zfsOptions));
                        returnMessage.code = message.code;
                        return returnMessage;
                    }
                case DataCode.Cancel:
                    {
                        return message;
                    }
                case DataCode.Transform:
                    {
                        return message;
                    }
                default:
                    return message;
            }
        }

        private void mTask_OnLogMessage(String str)
        {
            Log(str);
        }

        /// <summary>
        /// One-way data messages are ignored.
        /// </summary>
        private void mTask_OnDataMessage(CastorNet.DataMessage message)
        {
        }

        /// <summary>
        /// Uses whichever task is current, which is the restarted one after a safe-mode restart.
        /// </summary>
        public void SendReceiveData(CastorNet.DataMessage message, CastorNet.recvCB cb)
        {
            this.mTask.SendReceiveData(message, cb);
        }

        internal void StartJob()
        {
            this.mTask.StartJob();
        }

        /// <summary>
        /// A safe-mode restart replaces the task as the first one ends, so the wait goes on with
        /// the new one. A task that Cancel disposed ends the wait.
        /// </summary>
        internal void WaitJobDone()
        {
            CastorNet.MasterTask task = this.mTask;
            while (task != null)
            {
                task.WaitJobDone();
                // Equality means no restart replaced the task during the wait, so the loop ends;
                // otherwise it waits on the replacement, or stops if Cancel(true) left mTask null.
                task = task == this.mTask ? null : this.mTask;
            }
        }

        /// <summary>
        /// Success becomes Ok and ConnectionLost SlaveLost. Every other code becomes UnkownError,
        /// including codes not listed here.
        /// </summary>
        private Result GetResultFromError(CastorNet.ErrorCode aCode)
        {
            switch (aCode)
            {
                case CastorNet.ErrorCode.CancelUndone:
                    {
                        return Result.UnkownError;
                    }
                case CastorNet.ErrorCode.NotAllSlaveProcessStart:
                    {
                        return Result.UnkownError;
                    }
                case CastorNet.ErrorCode.Error:
                    {
                        return Result.UnkownError;
                    }
                case CastorNet.ErrorCode.Success:
                    {
                        return Result.Ok;
                    }
                case CastorNet.ErrorCode.ConnectionLost:
                    {
                        return Result.SlaveLost;
                    }
                default:
                    return Result.UnkownError;
            }
        }
    }

    /// <summary>
    /// Copies structs to and from byte arrays through a temporary unmanaged buffer, using the
    /// marshalled layout, so the bytes follow the FieldOffset attributes.
    /// </summary>
    public static class StructTools
    {
        public static T RawDeserialize<T>(byte[] rawData, int /*Int32*/ position)
        {
            System.Int32 rawsize = Marshal.SizeOf(typeof(T));
            // Example: a 10-byte array read from position 4 leaves 6 bytes, so any struct whose
            // marshalled size is over 6 throws before memory is allocated. Bytes past the struct
            // are ignored.
            if (rawsize > rawData.Length - position)
                throw new ArgumentException("Not enough data to fill struct. Array length from position: " + (rawData.Length - position) + ", Struct length: " + rawsize);

            IntPtr buffer = Marshal.AllocHGlobal(rawsize); // allocate unmanaged memory for our struct
            Marshal.Copy(rawData, position, buffer, rawsize); // copy managed array to unmanaged memory.
            T retobj = (T)Marshal.PtrToStructure(buffer, typeof(T)); // copy unmanaged memory into our struct.
            Marshal.FreeHGlobal(buffer); // deallocate unmanaged memory.
            return retobj;
        }

        /// <summary>
        /// Reads from the start of the array.
        /// </summary>
        public static T RawDeserialize<T>(byte[] rawData)
        {
            return RawDeserialize<T>(rawData, 0);
        }

        /// <summary>
        /// The size comes from the runtime type of anything, so a boxed struct works, and the
        /// result is exactly that many bytes.
        /// </summary>
        public static byte[] RawSerialize(Object anything)
        {
            int rawSize = Marshal.SizeOf(anything); // get struct size when it is in its binary (unmanaged) representation.
            IntPtr buffer = Marshal.AllocHGlobal(rawSize); // allocate unmanaged memory for our struct
            Marshal.StructureToPtr(anything, buffer, false); // copy struct to unmanaged memory.
            byte[] rawData = new byte[rawSize];
            Marshal.Copy(buffer, rawData, 0, rawSize); // copy unmanaged memory to managed array.
            Marshal.FreeHGlobal(buffer); // deallocate unmanaged memory.
            return rawData;
        }
    }
}
