/*
 * Computes average overall, image and audio ratings for a filegroup's comments, as integers and as
 * localized text from the "Filegroup Comment Form" resources. The constructor chooses which
 * ratings to show from the thread type, then CreateStatistics keeps the last rating of each
 * author, sums each category and maps the averages through FormatRatingInt and FormatRating. An
 * exception is logged and leaves the fields not yet set at their defaults.
 */
using System;
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.nntp.server {

public class CommentStatistics {
     public int Rating;
     public int RatingImage;
     public int RatingAudio;
     public string RatingFormatted;
     public string RatingImageFormatted;
     public string RatingAudioFormatted;
     public bool ShowRatingImage = true;
     public bool ShowRatingAudio = true;

     private static XResource resources = new XResource("Filegroup Comment Form");

     public CommentStatistics(Filegroup filegroup, List<Comment> comments) {
          // Only the low ten bits of ThreadType are used; type 1 hides the audio rating, type 2
          // the image rating, any other value or a null filegroup shows both.
          int threadType = (filegroup==null) ? 0 : (filegroup.ThreadType & 1023);
          if (threadType == 1)
                ShowRatingAudio = false;
          else if (threadType == 2)
                ShowRatingImage = false;

          CreateStatistics(comments);
     }

     private void CreateStatistics(List<Comment> comments) {
          try {
                Map<string,int> ratings = new Map<string,int>();
                Map<string,int> imageRatings = new Map<string,int>();
                Map<string,int> audioRatings = new Map<string,int>();
                foreach (Comment comment in comments) {
                      // Keyed by author, so a later comment overwrites an earlier one and each
                      // author counts once; overall ratings of 0 are kept, image and audio ratings
                      // must be positive.
                      if (comment.Rating >= 0)
                            ratings[comment.Author] = comment.Rating;
                      if (comment.RatingImage > 0)
                            imageRatings[comment.Author] = comment.RatingImage;
                      if (comment.RatingAudio > 0)
                            audioRatings[comment.Author] = comment.RatingAudio;
                }

                int sum = 0;
                int numRatings = 0;
                foreach (string author in ratings.Keys) {
                      int rating = ratings[author];
                      // Only the values 0, 50 and 100 count, as 1, 3 and 5 stars; any other stored
                      // value adds nothing to the sum or to numRatings.
                      if (rating == 0) {
                            sum += 1;
                            numRatings++;
                      }
                      else if (rating == 50) {
                            sum += 3;
                            numRatings++;
                      }
                      else if (rating == 100) {
                            sum += 5;
                            numRatings++;
                      }
                }
                int sumImage = 0;
                int numImage = 0;
                foreach (string author in imageRatings.Keys) {
                      int imageRating = imageRatings[author];
                      // Always true, since only positive values were put into the map above.
                      if (imageRating > 0) {
                            sumImage += imageRating;
                            numImage++;
                      }
                }
                int sumAudio = 0;
                int numAudio = 0;
                foreach (string author in audioRatings.Keys) {
                      int audioRating = audioRatings[author];
                      if (audioRating > 0) {
                            sumAudio += audioRating;
                            numAudio++;
                      }
                }

                Rating = FormatRatingInt(sum, numRatings);
                RatingImage = FormatRatingInt(sumImage, numImage);
                RatingAudio = FormatRatingInt(sumAudio, numAudio);

                RatingFormatted = FormatRating(sum, numRatings);
                RatingImageFormatted = FormatRating(sumImage, numImage);
                RatingAudioFormatted = FormatRating(sumAudio, numAudio);
          }
          catch (Exception ex) {
                AppLog.Log("CreateStatistics", ex);
          }
     }

     private string FormatRating(int sum, int num) {
          if (num <= 0)
                return null;
          double average = ((double)sum) / num;
          // Stretches an average on 1..5 to 1..10, and the next line halves it rounding up.
          // Example: ratings 100 and 50 give sum 8, num 2, average 4; (3*9)/4+1 = 7.75 rounds to
          // 8; (8+1)/2 = 4.
          int rating = (int)Math.Round(((average-1)*9)/4+1);
          int ratingInt = (rating+1)/2;
          // For a 1..5 average the key is "rating_1" through "rating_5"; no ratings gives null
          // instead.
          return resources["rating_"+ratingInt];
     }

     private int FormatRatingInt(int sum, int num) {
          // No ratings in a category gives 0, matching the null text from FormatRating.
          if (num <= 0)
                return 0;
          double average = ((double)sum) / num;
          int rating = (int)Math.Round(((average-1)*9)/4+1);
          return (rating+1)/2;
     }

}

}
