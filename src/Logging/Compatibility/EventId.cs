/*
 * Identifies an event by an integer Id with an optional Name; equality and hashing use only the
 * Id, so two events with different names compare equal.
 */
using System;


namespace BraneNia.Logging.Compatibility
{
    public readonly struct EventId
    {
        public int Id { get; }
        public string? Name { get; }
        public static implicit operator EventId(int i) => new(i);
        public static bool operator ==(EventId left, EventId right) => left.Equals(right);
        public static bool operator !=(EventId left, EventId right) => !left.Equals(right);
        public EventId(int id, string? name = null)
        {
            Id = id;
            Name = name;
        }
        /// <summary>
        /// Prefers the name, falling back to the number: new EventId(5) prints "5".
        /// </summary>
        public override string ToString() => Name ?? Id.ToString();
        public bool Equals(EventId other) => Id == other.Id;
        public override bool Equals(object? obj) => obj is EventId other && Equals(other);
        public override int GetHashCode() => Id;
    }
}
