using System;

namespace Server76.Logic.Common.Commands
{
    /// <summary>
    /// Marks a public method as a console command. Dots in the command name place it in the
    /// command tree ("server.account.create"); role "*" lets every caller run it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class CommandAttribute : Attribute
    {
        public string Command { get; }
        public string Role { get; }
        public string Description { get; }
        public string[] ArgumentDescription { get; }

        public CommandAttribute(string command, string role, string description, params string[] args)
        {
            Command = command;
            Role = role;
            Description = description;
            ArgumentDescription = args;
        }
    }
}
