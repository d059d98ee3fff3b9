using System.Threading;

//This class can be used to spawn a job onto its own thread
public class ThreadedJob
{
    private bool m_IsDone = false;
	private object m_Handle = new object();
	private System.Threading.Thread m_Thread = null;
	public bool isQuitting = false;
    private string passedArgument1 = string.Empty;
    private string passedArgument2 = string.Empty;

    //This property is used to send jobs to thread and later retrieve results
    public bool IsDone
    {
        get
        {
            bool tmp;
            lock (m_Handle)
            {
                tmp = m_IsDone;
            }
            return tmp;
        }
        set
        {
            lock (m_Handle)
            {
                m_IsDone = value;
            }
        }
    }

    //Call this to start
    public virtual void Start(string argument1, string argument2)
    {
        passedArgument1 = argument1;
        passedArgument2 = argument2;
        m_Thread = new System.Threading.Thread(Run);
        m_Thread.Start();
    }

    //Request the worker-thread to abort asap
    public virtual void BeginQuit()
    {
        // The worker checks this flag only between runs, so a ThreadFunction call already running
        // still finishes.
        isQuitting = true;
    }

    //Request the worker-thread to abort
    public virtual void Abort()
    {
        try
        {
            // Errors from Abort, such as when Start was never called, are ignored.
            isQuitting = true;
            m_Thread.Abort();
        }
        catch (System.Exception)
        {
        }
    }

    // Logs from the worker thread, as MonoBehaviour.print does on the main thread.
    protected static void print(object message)
    {
        UnityEngine.Debug.Log(message);
    }

    //These function are called by the deriving job-types to perform the work and to do any cleanup

    //I made these functions virtual, so we are able to make our own job classes that overrides these functions.
    //That way we can create jobs with specified inputs and outputs.
    //We don't want the user of the class to be able to access this outside this library, so protected is used instead of public.
    protected virtual void ThreadFunction(string argument1, string argument2)
    {
    }

    public virtual bool Update()
    {
        // True once the latest ThreadFunction call has returned and no new job has been queued.
        if (IsDone)
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    public virtual bool ContinueJob(string argument1, string argument2)
    {
        if (IsDone)
        {
            passedArgument1 = argument1;
            passedArgument2 = argument2;
            // New arguments are stored before IsDone is cleared, so the worker's next run sees
            // them.
            IsDone = false;
            return true;
        }
        else
        {
            return false;
        }
    }
    private void Run()
    {
        IsDone = false;
        // After a run, the worker loops without waiting until ContinueJob clears IsDone or
        // isQuitting is set.
        while (true)
        {
            if (isQuitting)
            {
                break;
            }
            else
            if(IsDone){ 
            }else{
                ThreadFunction(passedArgument1, passedArgument2);
                IsDone = true;
            }
        }
    }
}
