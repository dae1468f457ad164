namespace Ixveren.Tests
{
    /// <summary>
    /// The jobs on a SmartCoder+ (HID, chunked command reports).
    /// </summary>
    public class SmartCoderPlusTests : BoardJobs
    {
        public SmartCoderPlusTests(Bench bench) : base(bench) { }

        protected override string CoderType => "SmartCoder+";
        protected override string UsbSerial => "SP-0001";
        protected override string BoardLine => "board SmartCoderPlus SP-0001\n";
        protected override string StartSerial => "SP-START";
    }
}
