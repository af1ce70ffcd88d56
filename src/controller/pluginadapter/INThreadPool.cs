namespace com.branovik.agent.controller.pluginadapter
{
    /// <summary>
    /// The pool a worker thread belongs to.
    /// </summary>
    public interface INThreadPool
    {
    }
}
