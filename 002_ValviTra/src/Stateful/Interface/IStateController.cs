using System.Threading.Tasks;

namespace ValviTra.Stateful.Interface
{
    /// <summary>
    /// Enters and leaves states; the LeaveAllExceptFor calls keep only the listed states.
    /// </summary>
    public interface IStateController
    {
        void Enter(IState state);
        Task EnterAsync(IState state);

        void Leave(IState state);
        Task LeaveAsync(IState state);

        void LeaveAllExceptFor(params IState[] exceptFor);
        Task LeaveAllExceptForAsync(params IState[] exceptFor);
    }

}
