using BribeMex;
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using Tools.Common;

namespace Agent
{
    /// <summary>
    /// The text lives in Msg only; Exception.Message keeps its default.
    /// </summary>
    class Error : Exception
    {
        public string Msg;
        public Error(string message)
        {
            Msg = message;
        }
    }

    class Response
    {
        public string Id;
        public object Result;
        public object Error;
        public string Broadcast;
    }
}
