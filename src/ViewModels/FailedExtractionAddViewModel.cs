/*
 * Request body for reporting a link that failed extraction; Url is required.
 */
using System.ComponentModel.DataAnnotations;

namespace Garnenix.VideoInfo.Helper.ViewModels;

public class FailedExtractionAddViewModel
{
    [Required]
    public string Url { get; set; }
    public string Payload { get; set; }
}
