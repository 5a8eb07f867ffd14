/*
 * Carries one pending notification's texts, image choice and display time until ucNotify shows it.
 */
using System;
namespace libInterface;

class NotifyItem
{
    
    public Guid Id { get; set; }
    public string Header { get; set; }
    public string[] Message { get; set; }
    public NotifyImages Image { get; set; }
    public int Duration { get; set; }
    public NotifyItem() { }
}
