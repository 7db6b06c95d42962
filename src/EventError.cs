/*
 * Holds a handler's error as a name, an info text and an argument list, which are set only through
 * the nested Builder. Each of the Builder's setters returns the builder itself, so calls chain
 * until Build copies the three fields into a new EventError. Repeated Builds on one builder hand
 * out the same argument list.
 */
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.SystemLink.EventBus
{
    /// <summary>
    /// An error that a handler replies with; it travels in the ErrorCode, ErrorInfo and ErrorArgs
    /// headers of the response.
    /// </summary>
    public class EventError
    {
        public string Name { get; private set; }

        public string Info { get; private set; }

        public IReadOnlyList<string> Args { get; private set; }

        public class Builder
        {
            private string _name;
            private string _info;
            private List<string> _args;

            public Builder WithName(string name)
            {
                _name = name;
                return this;
            }

            public Builder WithInfo(string info)
            {
                _info = info;
                return this;
            }

            public Builder WithArgs(IEnumerable<string> args)
            {
                // A null sequence leaves Args null. Any other sequence is copied into a new list,
                // so later changes to the caller's source do not reach the error.
                _args = args?.ToList();
                return this;
            }

            public EventError Build()
            {
                return new EventError { Name = _name, Info = _info, Args = _args };
            }
        }
    }
}
