/*
 * A points transfer that extends the inner money transfer with an optional reference to one
 * marketing place.
 */
using KBTech.Lib.Model;
using KBTech.Lib.Model.Attributes;
using System;
using System.Collections.Concurrent;

namespace Solberen.Model.Entities
{
    [Type(Name = "ПереводБаллов")]
    public class ValueMoving : InnerTransfer
    {
        [Property(Name = "СсылкаНаМесто")]
        public uint? RefToPlace { get; set; }
    }
}
