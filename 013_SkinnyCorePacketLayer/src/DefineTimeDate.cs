/*
 * Holds a date and time split into nine integer fields, Year through Milliseconds plus Timespamp,
 * in a 40-byte message. Values are stored as given: nothing here checks ranges or turns them into
 * a DateTime. The position of each field in ParsePacket and BuildPacket defines the layout, so the
 * two methods must stay in step.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class DefineTimeDate : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // 40 bytes is one type word plus nine 4-byte fields (4 + 9 * 4 = 40).
            if (Image.Length != 40) { throw new Exception("Invalid DefineTimeDate message length: " + Image.Length); }
        }

        protected override void ParsePacket()
        {
            PacketParser p = new PacketParser(Image);
            Year = p.GetInt();
            Month = p.GetInt();
            // DayOfWeek sits between Month and Day in the layout, not after the time-of-day
            // fields.
            DayOfWeek = p.GetInt();
            Day = p.GetInt();
            Hour = p.GetInt();
            Minute = p.GetInt();
            Seconds = p.GetInt();
            Milliseconds = p.GetInt();
            Timespamp = p.GetInt();
        }

        protected override void BuildPacket()
        {
            PacketParser array = new PacketParser(Image);
            array.Add(Year);
            array.Add(Month);
            array.Add(DayOfWeek);
            array.Add(Day);
            array.Add(Hour);
            array.Add(Minute);
            array.Add(Seconds);
            array.Add(Milliseconds);
            array.Add(Timespamp);
        }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.DefineTimeDate; } }
        public override string Summary { get { return "Define Time and Date"; } }
        public int Year { get; private set; }
        public int Month { get; private set; }
        public int DayOfWeek { get; private set; }
        public int Day { get; private set; }
        public int Hour { get; private set; }
        public int Minute { get; private set; }
        public int Seconds { get; private set; }
        public int Milliseconds { get; private set; }
        public int Timespamp { get; private set; }

        /// <summary>
        /// The parameter named timestamp is stored in Timespamp, the last field in the image.
        /// </summary>
        public DefineTimeDate(int year, int month, int day_of_week, int day, int hour, int minute, int seconds,
            int milliseconds, int timestamp) : base(40)
        {
            Year = year;
            Month = month;
            DayOfWeek = day_of_week;
            Day = day;
            Hour = hour;
            Minute = minute;
            Seconds = seconds;
            Milliseconds = milliseconds;
            Timespamp = timestamp;

            // Runs after all nine assignments so none is written as zero.
            BuildPacket();
        }

        public DefineTimeDate(byte[] image) : base(image) { }
    }
}
