/*
 * Plain data holder for a message, object, property name, JSON text and position.
 */
using System;

namespace BribeMex
{
    public class JsonWarning
    {
        public String Message;
        public Object Object;
        public String Property;
        public String JSON;
        public int Pos;
    }
}
