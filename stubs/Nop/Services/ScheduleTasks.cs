// Stands in for the nopCommerce host: Nop.Services.ScheduleTasks (tasks kept as ScheduleTask rows; the runner finds the
// task class by the type name and runs it in its own service scope).
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Logging;

namespace Nop.Services.ScheduleTasks;

public partial interface IScheduleTask
{
    Task ExecuteAsync();
}

public partial interface IScheduleTaskService
{
    Task<ScheduleTask> GetTaskByIdAsync(int taskId);

    Task<ScheduleTask> GetTaskByTypeAsync(string type);

    Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);

    Task InsertTaskAsync(ScheduleTask task);

    Task UpdateTaskAsync(ScheduleTask task);

    Task DeleteTaskAsync(ScheduleTask task);
}

public partial class ScheduleTaskService(IRepository<ScheduleTask> taskRepository) : IScheduleTaskService
{
    public virtual Task<ScheduleTask> GetTaskByIdAsync(int taskId) => taskRepository.GetByIdAsync(taskId);

    public virtual async Task<ScheduleTask> GetTaskByTypeAsync(string type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return null;

        type = type.Trim();
        return await taskRepository.Table.Where(t => t.Type == type).OrderByDescending(t => t.Id).FirstOrDefaultAsync();
    }

    public virtual async Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false) =>
        await taskRepository.Table.Where(t => showHidden || t.Enabled).OrderByDescending(t => t.Seconds).ToListAsync();

    public virtual Task InsertTaskAsync(ScheduleTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (task.Enabled && !task.LastEnabledUtc.HasValue)
            task.LastEnabledUtc = DateTime.UtcNow;
        return taskRepository.InsertAsync(task, false);
    }

    public virtual Task UpdateTaskAsync(ScheduleTask task) => taskRepository.UpdateAsync(task, false);

    public virtual Task DeleteTaskAsync(ScheduleTask task) => taskRepository.DeleteAsync(task, false);
}

public partial interface IScheduleTaskRunner
{
    /// <param name="forceRun">run it even when it is disabled</param>
    /// <param name="throwException">rethrow the task's error after it is logged</param>
    Task ExecuteAsync(ScheduleTask scheduleTask, bool forceRun = false, bool throwException = false);
}

public partial class ScheduleTaskRunner(IServiceScopeFactory serviceScopeFactory, IScheduleTaskService scheduleTaskService,
    ILogger logger) : IScheduleTaskRunner
{
    /// <summary>"Namespace.Class" or "Namespace.Class, Assembly", looked up among the loaded assemblies</summary>
    protected static Type FindTaskType(string typeName)
    {
        var type = Type.GetType(typeName);
        if (type != null)
            return type;

        var fullName = typeName.Split(',')[0].Trim();
        return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
            .Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
    }

    /// <summary>
    /// Unlike nopCommerce's runner, this stub takes no lock on the task and has no check that skips
    /// a task started less than its period ago, so an enabled or forced task runs on every call,
    /// even while another run of it is still going.
    /// </summary>
    public virtual async Task ExecuteAsync(ScheduleTask scheduleTask, bool forceRun = false, bool throwException = false)
    {
        ArgumentNullException.ThrowIfNull(scheduleTask);
        if (!scheduleTask.Enabled && !forceRun)
            return;

        scheduleTask.LastStartUtc = DateTime.UtcNow;
        await scheduleTaskService.UpdateTaskAsync(scheduleTask);

        try
        {
            var type = FindTaskType(scheduleTask.Type)
                       ?? throw new Core.NopException($"Schedule task ({scheduleTask.Type}) cannot be found");
            using var scope = serviceScopeFactory.CreateScope();
            if (ActivatorUtilities.CreateInstance(scope.ServiceProvider, type) is not IScheduleTask task)
                throw new Core.NopException($"{scheduleTask.Type} is not a schedule task");

            await task.ExecuteAsync();
            scheduleTask.LastEndUtc = scheduleTask.LastSuccessUtc = DateTime.UtcNow;
            await scheduleTaskService.UpdateTaskAsync(scheduleTask);
        }
        catch (Exception exception)
        {
            scheduleTask.Enabled = !scheduleTask.StopOnError;
            scheduleTask.LastEndUtc = DateTime.UtcNow;
            await scheduleTaskService.UpdateTaskAsync(scheduleTask);
            await logger.ErrorAsync($"Error while running the '{scheduleTask.Name}' schedule task. {exception.Message}", exception);
            if (throwException)
                throw;
        }
    }
}
