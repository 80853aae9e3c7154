/*
 * Base for players of recorded video files. Subclasses supply the SDK implementor, the duration,
 * playback and stop. The base keeps the file name and derives the recording start time from a
 * date-time of the form YYYY-MM-DD-hh-mm-ss embedded in that name, which subclasses use to
 * position playback.
 */
namespace Entities.DeviceOriented
{
    using System;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Устройство для просмотра видеофайла, полученного с регистратора.
    /// </summary>
    public abstract class FilePlayer
    {
        /// <summary>
        /// Accepts years 1900 to 2099 and days 01-29 in any month, day 30 in every month but 02,
        /// and day 31 only in 01, 03, 05, 07, 08, 10 and 12. Leap years are left to DateTime.Parse,
        /// which throws FormatException rather than ArgumentException for 02-29 of a non-leap year.
        /// </summary>
        private const string RegexDate = @"(19|20)\d\d-((0[1-9]|1[012])-(0[1-9]|[12]\d)|(0[13-9]|1[012])-30|(0[13578]|1[02])-31)";

        private const string RegexTime = @"([0-1]\d|2[0-3])(-[0-5]\d){2}";

        private readonly string _fileName;

        protected FilePlayer(string fileName)
        {
            _fileName = fileName;
        }

        protected abstract SdkImplementor Imp { get; }

        public string FileName
        {
            get { return _fileName; }
        }

        public abstract TimeSpan FileTimeSpan { get; }

        /// <exception cref="ArgumentException">Не удалось опознать дату-время начала записи, закодированную в имени файла.</exception>
        internal DateTime StartTime
        {
            get
            {
                // One exception instance is built up front and thrown from each of the three
                // failure checks.
                var invalidFileNameException = new ArgumentException(
                    "не удалось извлечь дату-время");

                // Finds the first date-time anywhere in the name; text around it is ignored.
                var regexTime = new Regex(RegexDate + "-" + RegexTime);
                var matchTime = regexTime.Match(_fileName);

                if (!matchTime.Success)
                {
                    throw invalidFileNameException;
                }

                string timeWithHyphens = matchTime.Value;

                var regexDate = new Regex(RegexDate);
                var matchDate = regexDate.Match(timeWithHyphens);

                if (!matchDate.Success)
                {
                    throw invalidFileNameException;
                }

                string date = matchDate.Value;

                // Anchored to the end of the match, so it picks the time part and not digits
                // inside the date.
                var regexJustTime = new Regex(@"([0-1]\d|2[0-3])(-[0-5]\d){2}$");
                Match matchJustTime = regexJustTime.Match(timeWithHyphens);

                if (!matchJustTime.Success)
                {
                    throw invalidFileNameException;
                }

                string time = matchJustTime.Value;

                time = time.Replace('-', ':');

                // Hyphens became colons above, giving text like YYYY-MM-DD hh:mm:ss. Parsing uses
                // the current culture and yields an unspecified DateTimeKind.
                return DateTime.Parse(date + " " + time);
            }
        }

        public abstract void Play(IntPtr hWnd);

        /// <summary>
        /// Воспроизвести файл с указанного времени.
        /// </summary>
        /// <param name="hWnd">Окно для воспроизведения.</param>
        /// <param name="startPlayTime">Стартовое время воспроизведения.</param>
        public abstract void Play(IntPtr hWnd, DateTime startPlayTime);

        public abstract void Stop();
    }
}
