/*
 * Top-level container listing the applications, each with its package sources, to populate.
 */
using RenneTo.DownloadManager.Domain.Communication;
using System.Collections.Generic;
using System.Text.Json;

namespace RenneTo.DownloadManager.Domain.Models
{
    public class PopulateModel
    {
        public List<PopulateApplicationModel> Applications { get; set; }
    }
}
