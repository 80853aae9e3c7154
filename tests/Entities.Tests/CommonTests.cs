/*
 * Checks helpers that need no device. These are the resource titles of stream types, saving and
 * reading back the records directory, turning NUL-padded windows-1251 bytes into strings, reading
 * a structure from unmanaged memory, and taking a record file's start time from its name.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Entities.DeviceOriented;
using Entities.DeviceOriented.Dahua;
using Xunit;

namespace Entities.Tests
{
    /// <summary>
    /// The vendor-neutral jobs that need no device.
    /// </summary>
    public class CommonTests
    {
        /// <summary>
        /// The layout is sequential, an int then a short, so Marshal.SizeOf counts the trailing
        /// padding and the buffer is 8 bytes, not 6.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TwoNumbers
        {
            public int First;
            public short Second;
        }

        [Fact]
        public void StreamTypeTitlesComeFromTheResources()
        {
            Assert.Equal("Основной поток", StreamTypes.MainStream.GetTitleString());
            Assert.Equal("Доп. 2", StreamTypes.ExtraStream2.GetShortTitleString());
        }

        [Fact]
        public void RecordsDirectoryIsSavedAndReadBack()
        {
            // A unique name per run means the directory cannot exist beforehand, so finding it
            // proves the setter created it.
            string directory = Path.Combine(Path.GetTempPath(), "entities-records-" + Guid.NewGuid().ToString("N"));
            ArchiveSettingsOld.Instance.RecordsDirectory = directory;

            Assert.True(Directory.Exists(directory));
            // A new instance reads the setting back from the file the first one wrote.
            var restored = (ArchiveSettingsOld)Activator.CreateInstance(typeof(ArchiveSettingsOld), true);
            Assert.Equal(directory, restored.RecordsDirectory);
        }

        [Fact]
        public void BytesOfWindows1251TextBecomeAStringWithoutNuls()
        {
            // The trailing NUL bytes fill the unused end of a fixed-size text field, and both
            // conversions must drop them.
            byte[] bytes = Encoding.GetEncoding("windows-1251").GetBytes("Камера 1\0\0");

            Assert.Equal("Камера 1", SdkImplementor.DefaultBytesToString(bytes));
            Assert.Equal("Камера 1", DahuaSdkImplementor.Instance.BytesToString(bytes));
            Assert.Null(SdkImplementor.DefaultBytesToString(null));
        }

        [Fact]
        public void StructureIsReadFromABufferThatHoldsIt()
        {
            int size = Marshal.SizeOf(typeof(TwoNumbers));
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(new TwoNumbers { First = 123456, Second = -7 }, buffer, false);

                TwoNumbers read = SdkImplementor.GetStructure<TwoNumbers>(buffer, (uint)size);

                Assert.Equal(123456, read.First);
                Assert.Equal(-7, read.Second);
                // A length one byte short of the structure's size must be refused rather than read
                // past the buffer.
                Assert.Throws<InvalidOperationException>(() => SdkImplementor.GetStructure<TwoNumbers>(buffer, (uint)size - 1));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        [Fact]
        public void FileStartTimeIsTakenFromTheFileName()
        {
            // The start time is parsed from the year-month-day-hour-minute-second part after the
            // underscore, and a name without that part throws.
            Assert.Equal(new DateTime(2015, 3, 7, 14, 5, 9), new DahuaFilePlayer("ch1_2015-03-07-14-05-09.dav").StartTime);
            Assert.Throws<ArgumentException>(() => new DahuaFilePlayer("ch1_record.dav").StartTime);
        }
    }
}
