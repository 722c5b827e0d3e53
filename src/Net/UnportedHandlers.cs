using App.Data;

namespace App.Net;

// The plugins below are registered by Launcher, but their code is not part of this program: each
// has the constructor Launcher calls and adds no handlers.

public class an(ServerState state) : ClientHandler;

public class aK(ServerState state) : ClientHandler;

public class aM(ServerState state) : ClientHandler;

public class aj(ServerState state, aM shared, SwitchController controller) : ClientHandler;

public class aL(ServerState state, SwitchController controller) : ClientHandler;

public class aJ(ServerState state) : ClientHandler;

public class am(ServerState state, SwitchController controller) : ClientHandler;

public class StompHandler(ServerState state) : ClientHandler;

public class SwitchTimerHandler(SwitchController controller, ServerState state) : ClientHandler;

public class SwitchSetHandler2(SwitchController controller, ServerState state) : ClientHandler;
