/*
 * Describes one stored form as returned by the server's search route; GetFormInfoResponse wraps a
 * list of them with a count. FormAge turns the last change time into a short relative phrase.
 */
using System;

namespace Telranor.Forms.Telbevo
{
    public class FormInfo
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public int AttachmentId { get; set; }
        public int TypeId { get; set; }
        public string FormName { get; set; }
        public string TemplateGuid { get; set; }
        public int TemplateRevision { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime DateAdded { get; set; }
        public DateTime? DateModified { get; set; }
        public string CreatedByDisplayName { get; set; }
        public string ClientFileName { get; set; }
        public string AttachmentName { get; set; }

        public string FormAge
        {
            get
            {
                // Falls back to the date added when the form was never modified. Both dates are
                // compared with UtcNow, so they are taken as UTC.
                DateTime lastModified = DateModified ?? DateAdded;

                TimeSpan timeSpan = DateTime.UtcNow - lastModified;
                
                // Each branch truncates to whole units: 45 seconds gives "45 seconds ago", 150
                // minutes gives "2 hours ago" and 40 days gives "40 days ago".
                if (timeSpan.TotalSeconds < 60)
                {
                    return $"{(int)timeSpan.TotalSeconds} seconds ago";
                }
                else if (timeSpan.TotalMinutes < 60)
                {
                    return $"{(int)timeSpan.TotalMinutes} {(timeSpan.TotalMinutes == 1? "minute" : "minutes")} ago";
                }
                else if (timeSpan.TotalHours < 24)
                {
                    return $"{(int)timeSpan.TotalHours} {(timeSpan.TotalHours == 1 ? "hour" : "hours")} ago";
                }
                else if (timeSpan.TotalDays < 365)
                {
                    return $"{(int)timeSpan.TotalDays} {(timeSpan.TotalDays == 1 ? "day" : "days")} ago";
                }
                else
                {
                    // Years count in 365-day blocks, so 800 days gives 2 and "2 years ago".
                    int years = (int)(timeSpan.TotalDays / 365);
                    return $"{years} {(years == 1? "year" : "years")} ago";
                }
            }
        }
    }

    public class GetFormInfoResponse
    {
        public int Count { get; set; }
        public System.Collections.Generic.List<FormInfo> Data { get; set; }
    }
}
