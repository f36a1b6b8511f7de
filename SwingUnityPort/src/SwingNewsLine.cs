/*
 * Builds the NEWS 6 dawn headlines from the story's state. `Lines()` reads the path flag and the
 * morality figures, hands them to the pure `Lines` overload, and then puts the side-errand
 * headlines in front. `ManLine` and `NewsLine` turn an errand's ending number into one headline,
 * or null; `SideLines` keeps only the non-null ones. The pure overload picks one of four headline
 * sets from the path and the sign of the record.
 */
using System.Collections.Generic;

namespace Swing.UnityPort
{
    public static class SwingNewsLine
    {
        /// <summary>
        /// A dead band around zero: a record between -0.15 and 0.15 gets the helping lines on the
        /// hero page and the dangerous lines on the villain page.
        /// </summary>
        private const float Went = 0.15f;

        /// <summary>NEWS 6 is the programme in the screen's hand right now.</summary>
        public static bool OnAir
        {
            // Programme is tested for null before StartsWith, so a screen with no programme reads
            // as off air rather than throwing.
            get { return SwingSaveGame.InStory && SwingScreen.Programme != null
                         && SwingScreen.Programme.StartsWith("news_dawn"); }
        }

        /// <summary>The Dawn Message's own lines — the errands, then the record.</summary>
        public static List<string> Lines()
        {
            // Path 2 selects the villain page.
            var lines = Lines(SwingStoryOpening.Path == 2, SwingMorality.Record, SwingMorality.LivesTaken,
                              SwingMorality.LivesSaved, SwingMorality.TakenOnBridge);
            // Inserting at index 0 puts the errand lines ahead of the record lines, with the man's
            // line before the news line.
            lines.InsertRange(0, SideLines(SwingSideJobs.ManEnding, SwingSideJobs.NewsEnding));
            return lines;
        }

        /// <summary>Each errand's line, from what it came to. Null = no line.</summary>
        public static List<string> SideLines(int man, int news)
        {
            // Capacity 2 because each helper adds at most one line.
            var list = new List<string>(2);
            var m = ManLine(man);
            var n = NewsLine(news);
            if (m != null) list.Add(m);
            if (n != null) list.Add(n);
            return list;
        }

        public static string ManLine(int ending)
        {
            // Endings 1 to 4 each have a headline; 0 or any other value gets no line.
            switch (ending)
            {
                case 1:
                    return "RESCUER SAVES MAN NOBODY WANTED SAVED";
                case 2:
                    return "THE MAN WHO WALKED SHOT DEAD  ·  CITY OBSERVES MINUTE OF APPLAUSE";
                case 3:
                    return "THE MAN WHO WALKED SHOT DEAD  ·  POLICE HAVE NO LEADS, NO PLANS TO GET ANY";
                case 4:
                    return "THE MAN WHO WALKED DEAD IN THE STREET  ·  CITY OBSERVES MINUTE OF APPLAUSE";
            }
            return null;
        }

        public static string NewsLine(int ending)
        {
            // Endings 1 to 3 each have a headline; anything else returns null.
            switch (ending)
            {
                case 1:
                    return "NEWS 6 SIGNAL RESTORED BY STRANGER  ·  NEWS 6 DID NOT COVER IT";
                case 2:
                    return "MAN SEIZES NEWS 6, SAYS NOTHING FOR 20 SECONDS  ·  BEST RATINGS IN YEARS";
                case 3:
                    return "ARMED CREW HOLDS NEWS 6 FOR 10 SECONDS  ·  VIEWERS PREFER THEM";
            }
            return null;
        }

        /// <summary>Pure — the line each page leans: a record of killing tells the
        /// city he is a villain even while nobody else agrees, and one of help is
        /// covered even by the people waiting for him to cross the bridge.</summary>
        public static List<string> Lines(bool saysVillain, float record, int taken, int saved, int bridge)
        {
            var lines = new List<string>(4);
            // Singular and plural forms: taken 1 gives "1 DEATH" and taken 3 gives "3 DEATHS".
            var deaths = taken == 1 ? "1 DEATH" : taken + " DEATHS";
            var people = saved == 1 ? "1 PERSON" : saved + " PEOPLE";

            if (!saysVillain)
            {
                if (bridge > 0) lines.Add("OUR HERO KILLED " + bridge + " ON THE BRIDGE");

                // A record of -0.2 takes this branch; -0.1 falls into the helping lines below.
                if (record < -Went)
                {
                    if (taken > 0) lines.Add("SELF-DESCRIBED HERO LINKED TO " + deaths);
                    lines.Add("POLICE: HE SAYS HE IS HELPING");
                    // Only from three deaths up; taken 3 gives "3 UNAVAILABLE FOR COMMENT".
                    if (taken > 2) lines.Add("CITY THANKS HERO  ·  " + taken + " UNAVAILABLE FOR COMMENT");
                }
                else
                {
                    if (saved > 0) lines.Add(people + " SAVED  ·  CITY ASKS WHO HE IS");
                    if (taken > 0) lines.Add(taken + " DEAD ALONG THE WAY  ·  MAYOR: \"THE MATH WORKS\"");
                    lines.Add("HE DELIVERED THE PACKAGE, WITNESSES SAY");
                }
                // Returning here keeps the hero page from reaching the villain lines below.
                return lines;
            }

            // A record of 0.2 gets the grudging praise; 0.15 or lower gets the danger lines.
            if (record > Went)
            {
                if (saved > 0) lines.Add("POLICE'S NUMBER ONE ENEMY SAVES " + people);
                lines.Add("POLICE: \"HE IS STILL VERY DANGEROUS\"");
                lines.Add("MOST WANTED MAN NAMED VOLUNTEER OF THE MONTH");
            }
            else
            {
                if (taken > 0) lines.Add(deaths + "  ·  POLICE: DO NOT APPROACH");
                if (bridge > 0) lines.Add(bridge + " DEAD ON THE BRIDGE  ·  THE TOLL IS UNCHANGED");
                lines.Add("VERY DANGEROUS PERSON REMAINS VERY DANGEROUS");
                lines.Add("IF YOU SEE HIM, DON'T");
            }
            return lines;
        }
    }
}
