using System.ServiceProcess;

namespace CoreControl.Services;

public class ServiceControlService
{
    public Task<string> ListServicesAsync(string? filter = null)
    {
        // The controllers returned here are disposed once the list is written; each holds a
        // service handle until then.
        var services = ServiceController.GetServices();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{"Name",-40} {"Display Name",-45} {"Status",-12} {"StartType"}");
        sb.AppendLine(new string('-', 115));

        IEnumerable<ServiceController> filtered;
        // A null filter lists everything, while an empty string matches every service too but
        // still prints the matching count.
        if (filter != null)
            filtered = services.Where(s => s.ServiceName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                                            s.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase));
        else
            filtered = services;

        foreach (var svc in filtered.OrderBy(s => s.DisplayName))
        {
            // Names over 38 characters become 38 plus "..", exactly filling the 40-wide column;
            // display names likewise 43 plus 2 for 45.
            var name = svc.ServiceName.Length > 38 ? svc.ServiceName.Substring(0, 38) + ".." : svc.ServiceName;
            var display = svc.DisplayName.Length > 43 ? svc.DisplayName.Substring(0, 43) + ".." : svc.DisplayName;
            string startType;
            // StartType can throw for services the caller cannot query, so one such entry shows
            // N/A instead of aborting the list.
            try { startType = svc.StartType.ToString(); }
            catch { startType = "N/A"; }
            sb.AppendLine($"{name,-40} {display,-45} {svc.Status,-12} {startType}");
        }

        // filtered is a lazy Where query, so Count() enumerates it a second time.
        sb.AppendLine($"\nTotal: {services.Length} services" + (filter != null ? $" ({filtered.Count()} matching)" : ""));
        foreach (var svc in services) svc.Dispose();
        return Task.FromResult(sb.ToString().TrimEnd());
    }

    public Task<string> StartServiceAsync(string serviceName)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            if (sc.Status == ServiceControllerStatus.Running)
                return Task.FromResult($"Service '{serviceName}' is already running.");
            sc.Start();
            // WaitForStatus throws on the 30 s timeout, which lands in the catch and reports an
            // error even though the start may still complete.
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            return Task.FromResult($"Service '{serviceName}' started.");
        }
        catch (Exception ex) { return Task.FromResult($"Error starting '{serviceName}': {ex.Message}"); }
    }

    public Task<string> StopServiceAsync(string serviceName)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            if (sc.Status == ServiceControllerStatus.Stopped)
                return Task.FromResult($"Service '{serviceName}' is already stopped.");
            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            return Task.FromResult($"Service '{serviceName}' stopped.");
        }
        catch (Exception ex) { return Task.FromResult($"Error stopping '{serviceName}': {ex.Message}"); }
    }

    public Task<string> RestartServiceAsync(string serviceName)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            // Only a Running service is stopped first; a service in a pending or paused state goes
            // straight to Start, which may throw.
            if (sc.Status == ServiceControllerStatus.Running)
            {
                sc.Stop(); sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            return Task.FromResult($"Service '{serviceName}' restarted.");
        }
        catch (Exception ex) { return Task.FromResult($"Error restarting '{serviceName}': {ex.Message}"); }
    }

    public Task<string> GetServiceInfoAsync(string serviceName)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Service: {sc.ServiceName}");
            sb.AppendLine($"Display Name: {sc.DisplayName}");
            sb.AppendLine($"Status: {sc.Status}");
            sb.AppendLine($"Can Stop: {sc.CanStop}");
            sb.AppendLine($"Can Pause: {sc.CanPauseAndContinue}");
            // Start type is omitted rather than failing the whole report when it cannot be read.
            try { sb.AppendLine($"Start Type: {sc.StartType}"); } catch { }
            sb.AppendLine($"Service Type: {sc.ServiceType}");
            var dependents = sc.DependentServices;
            if (dependents.Length > 0)
            {
                sb.AppendLine("\nDependent Services:");
                foreach (var d in dependents) sb.AppendLine($"  {d.ServiceName} ({d.Status})");
                foreach (var d in dependents) d.Dispose();
            }
            return Task.FromResult(sb.ToString().TrimEnd());
        }
        catch (Exception ex) { return Task.FromResult($"Error: {ex.Message}"); }
    }
}
