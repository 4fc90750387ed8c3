/*
 * Describes one sound: an Id stored in settings, a display title, and a length in milliseconds.
 */
namespace MixSwitch
{
    internal sealed class SoundDefinition
    {
        public readonly string Id;
        public readonly string Title;
        public readonly int Milliseconds;
        internal SoundDefinition(string id, string title, int milliseconds) { Id = id; Title = title; Milliseconds = milliseconds; }
    }
}
