/*
 * Accepts application events and discards them, since CreateEvent does nothing.
 */
using Telvovio.App.Core;
using Telvovio.General;

namespace Telvovio.Aib.Server
{
    public sealed class AibEventSink: IGAppApplicationEventSink
    {
        void IGAppApplicationEventSink.CreateEvent(GAppApplicationEvent appEvent)
        {
        }
    }
}
