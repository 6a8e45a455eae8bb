# Stand-in for the CEF bridge worker (README, "Stand-ins in `stubs/`"): the embedded resource
# ValviNor.Bridge.worker.py that CefBridgeRuntime extracts and starts as
#   python -B worker.py <session> <game pid> <mode> <game start ticks>   (env ZENRAVIA_OWNER_PID)
# It keeps the file protocol of the session folder and reads nothing from a game: status.json carries a
# heartbeat every 250 ms, each command.json is taken and answered with state "unavailable", and the worker
# ends on a STOP file, or when its owner or the game process is gone.
import ctypes, json, os, sys, time

MESSAGE = "CEF-мост недоступен: эта сборка не подключается к игре"


def alive(pid):
    if pid <= 0:
        return False
    if os.name == "nt":
        kernel = ctypes.windll.kernel32
        handle = kernel.OpenProcess(0x100000, False, pid)  # SYNCHRONIZE
        if not handle:
            return False
        try:
            return kernel.WaitForSingleObject(handle, 0) == 0x102  # WAIT_TIMEOUT: still running
        finally:
            kernel.CloseHandle(handle)
    try:
        os.kill(pid, 0)
    except ProcessLookupError:
        return False
    except PermissionError:
        pass
    return True


def write(path, value):
    temp = path + ".tmp"
    try:
        with open(temp, "w", encoding="utf-8") as file:
            json.dump(value, file, ensure_ascii=False)
        os.replace(temp, path)
    except OSError:
        pass


def main():
    session, game = sys.argv[1], int(sys.argv[2])
    owner = int(os.environ.get("ZENRAVIA_OWNER_PID", "0") or 0)
    status, command = os.path.join(session, "status.json"), None
    while not os.path.exists(os.path.join(session, "STOP")) and alive(owner) and alive(game):
        request = os.path.join(session, "command.json")
        if os.path.exists(request):
            try:
                with open(request, encoding="utf-8") as file:
                    command = {"id": str(json.load(file).get("id", "")), "state": "unavailable"}
            except (OSError, ValueError, AttributeError):
                command = None
            try:
                os.remove(request)
            except OSError:
                pass
        value = {"message": MESSAGE, "presses": 0, "heartbeat": int(time.time() * 1000), "pinSession": "", "connected": False}
        if command:
            value["command"] = command
        write(status, value)
        time.sleep(0.25)


if __name__ == "__main__":
    main()
