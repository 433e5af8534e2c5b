/*
 * Links one EventType to a TriggerableTask, so dispatched events reach the task only when their
 * type matches.
 */
namespace GURU2.Events
{
    public class Listener
    {
        private static int CurrentID = 0;
        
        public int ID;
        public EventType Event;
        public TriggerableTask Task;

        public Listener(EventType Event, TriggerableTask Task)
        {
            // Sequential IDs starting at 0.
            ID = CurrentID++;
            this.Event = Event;
            this.Task = Task;
        }
        
        public void Trigger(Event e)
        {
            if (e.Type != Event) return;
            
            Task.Trigger(e);
        }
    }
}
