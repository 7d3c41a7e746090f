/*
 * Wraps text to a maximum line width and can prefix every line. Wrapper splits the text on
 * normalized line breaks, keeps lines that fit and passes longer ones to BreakLines, which packs
 * words greedily; Wrap then joins the lines with "\n".
 */
using System;

namespace BravaLor.Sleuth
{
    /// <summary>
    /// WordWrap is used in wrapping text to make it look nice.
    /// </summary>
    public class WordWrap
    {
        /// <summary>
        /// Wraps text so that it has no more than maxWidth characters per line
        /// </summary>
        /// <param name="originalText">String to wrap</param>
        /// <param name="maxWidth">Max characters per line</param>
        /// <returns>String with wrapped text.</returns>
        public static string Wrap(string originalText, int maxWidth)
        {
            return Wrap(originalText, maxWidth, "");
        }

        /// <summary>
        /// Wraps text so that it has no more than maxWidth characters per line
        /// </summary>
        /// <param name="originalText">String to wrap</param>
        /// <param name="maxWidth">Max characters per line</param>
        /// <param name="preFix">String to include at the beginning of every line</param>
        /// <returns>String with wrapped text.</returns>
        public static string Wrap(string originalText, int maxWidth, string preFix)
        {
            string[] wrappedText = Wrapper(originalText, maxWidth);
            string retStr = "";
            foreach(string s in wrappedText)
            {
                // Each line gets "\n" and preFix in front, and the leading "\n" is cut off
                // afterwards, so "aaa bbb ccc" at width 7 with preFix "> " gives "> aaa bbb\n>
                // ccc".
                retStr = String.Format("{0}\n{1}{2}", retStr, preFix, s);
            }
            retStr = retStr.Substring(1);   // get rid of first \n
            return retStr;
        }

        private static string[] Wrapper(string originalText, int maxWidth)
        {
            // CRLF and a lone CR both become "\n", and a tab becomes one space, so it counts as
            // one character of width.
            originalText = originalText.Replace("\r\n", "\n");
            originalText = originalText.Replace("\r", "\n");
            originalText = originalText.Replace("\t", " ");

            string[] raw = originalText.Split(new Char[] { '\n' });

            System.Collections.ArrayList newText = new System.Collections.ArrayList();
            for (int i = 0; i < raw.Length; ++i)
            {
                // Lines within maxWidth are kept exactly as they are, runs of spaces included;
                // only longer lines are rebuilt word by word.
                if (raw[i].Length <= maxWidth)
                    newText.Add(raw[i]);
                else
                {
                    string[] broken = BreakLines(raw[i], maxWidth);

                    for (int j = 0; j < broken.Length; ++j)
                        newText.Add(broken[j]);
                }
            }

            string[] final = new string[newText.Count];
            newText.CopyTo(final, 0);
            return final;
        }


        private static string[] BreakLines(string originalText, int maxWidth)
        {
            // Splitting on single spaces yields empty words between repeated spaces; these are
            // skipped below, so a rebuilt line has single spaces.
            string[] originalWords = originalText.Split(new Char[] { ' ' });

            int currentWordIndex = 0;
            string actualLine = "";
            System.Collections.ArrayList newSentence = new System.Collections.ArrayList();

            while (currentWordIndex < originalWords.Length)
            {
                // if we hit a blank space, just skip over it
                // some editors put more than one space between words
                if (originalWords[currentWordIndex] == "")
                {
                    currentWordIndex++;
                    continue;
                }

                string actualLineBackup = actualLine;

                if (actualLine == "") actualLine = originalWords[currentWordIndex];
                else actualLine += " " + originalWords[currentWordIndex];

                // A word that overflows ends the line: the line before it is stored and, since the
                // index isn't advanced, the same word starts the next line. For "aaa bbb ccc" at
                // width 7, "aaa bbb" fits exactly and adding "ccc" makes 11 characters, so "aaa
                // bbb" is stored and "ccc" starts over.
                if (actualLine.Length > maxWidth)
                {
                    // A word that can't fit even on its own is stored as a line by itself, longer
                    // than maxWidth.
                    if (actualLineBackup == "")
                    {
                        // a single word longer than a line goes on a line of its own
                        newSentence.Add(actualLine);
                        currentWordIndex++;
                    }
                    else
                    {
                        newSentence.Add(actualLineBackup);
                    }
                    actualLine = "";
                }
                else
                {
                    currentWordIndex++;
                }
            }

            // The line in progress is stored once the words run out, however the text ends; a line
            // of spaces alone becomes one empty line.
            if (actualLine != "" || newSentence.Count == 0)
                newSentence.Add(actualLine);

            string[] finalSentence = new string[newSentence.Count];
            newSentence.CopyTo(finalSentence, 0);
            return finalSentence;
        }
    }
}
