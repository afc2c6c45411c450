# Stand-in: takes the place of the application's local agent server, which is not in this repository.
print("serveur_agents")
