/*
 * Declares loading and saving the whole application state as one object.
 */
using LanShareAssistant.Domain;

namespace LanShareAssistant.Contracts
{
    public interface IStateStore
    {
        AppState Load();
        void Save(AppState state);
    }
}
