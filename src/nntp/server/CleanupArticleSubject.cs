/*
 * Normalises an article subject by blanking a "yEnc" marker and a trailing part counter such as
 * "(001/123)", then collapsing blanks. Filter walks the string once; IsYEnc and IsSegmentNum each
 * return the index of the last character they matched, so the loop can jump past it, or -1 for no
 * match. Spaces and control characters count as blanks: leading ones are dropped and each run
 * becomes one space, though a single trailing space can remain.
 */
using System;
using System.Text;

namespace NntpApp.nntp.server {

public class CleanupArticleSubject {

     private CleanupArticleSubject() {
     }

     public static string Filter(string subject) {
            StringBuilder b = new StringBuilder();
            int l = subject.Length;
            bool prevIsCtrl = false;
            // Only the last '(' in the subject is tried as a part counter, so an earlier "(1/5)"
            // is left in place.
            int lastLinePara = subject.LastIndexOf('(');

            for (int i=0; i<l; i++) {
                  char ch = subject[i];

                  // The match is case-sensitive ("yEnc" only); on a match i jumps to the 'c' and
                  // the current character becomes a blank handled by the rule below.
                  if (ch == 'y') {
                        int idx = IsYEnc(subject, i);
                        if (idx != -1) {
                              ch = ' ';
                              i = idx;
                        }
                  }

                  // "(001/123)"
                  if ((ch == '(') && (i == lastLinePara)) {
                        // Example: in "abc (01/12)" the state machine returns the index of ')', so
                        // the whole counter collapses into one blank.
                        int idx = IsSegmentNum(subject, i);
                        if (idx != -1) {
                              ch = ' ';
                              i = idx;
                        }
                  }

                  // prevIsCtrl is true when the last appended character was not blank; so "  a
                  // b" yields "a b": leading blanks are skipped and each run becomes one space.
                  if (ch <= ' ') {
                        if (!prevIsCtrl)
                              continue;
                        prevIsCtrl = false;
                        ch = ' ';
                  }
                  else
                        prevIsCtrl = true;

                  b.Append(ch);
            }

            return b.ToString();
     }

     private static int IsYEnc(string str, int idx) {
          // Four characters are needed starting at idx; shorter tails return -1 before any
          // indexing.
          if (idx+3 >= str.Length)
                return -1;
          if (str[idx+1] != 'E')
                return -1;
          if (str[idx+2] != 'n')
                return -1;
          if (str[idx+3] != 'c')
                return -1;
          return idx+3;
     }

     private static int IsSegmentNum(string str, int idx) {
          // States: 'a' skips leading zeros and needs a '1', 'b' needs '/', 'c' needs the first
          // digit of the total, 'd' takes more digits until ')'. Only part one matches:
          // "(001/123)" and "(1/5)" do, "(002/123)" and "(10/20)" do not.
          char ph = 'a';
          for (int i=idx+1; i<str.Length; i++) {
                char ch = str[i];
                if (ph == 'a') {
                      if (ch == '0') {
                            continue;
                      }
                      else if (ch == '1') {
                            ph = 'b';
                      }
                      else {
                            break;
                      }
                }
                else if (ph == 'b') {
                      if (ch == '/') {
                            ph = 'c';
                      }
                      else
                            break;
                }
                else if (ph == 'c') {
                      if (Char.IsDigit(ch))
                            ph = 'd';
                      else
                            break;
                }
                else if (ph == 'd') {
                      if (Char.IsDigit(ch)) {
                            continue;
                      }
                      else if (ch == ')')
                            return i;
                      else
                            break;
                }
                else
                      break;
          }

          // Reached when a character breaks the pattern or the string ends before ')'.
          return -1;
     }

}

}
