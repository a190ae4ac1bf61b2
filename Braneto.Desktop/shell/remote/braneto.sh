# Braneto's shell integration on an SSH host, sourced by the login files its installer hooked.
BRANETO_REMOTE_VERSION=1

# In a Braneto tab (its ssh sends LC_BRANETO), Claude reports its events through the hooks beside this file.
if [ -n "${LC_BRANETO-}" ] && [ -f "$HOME/.braneto/claude-settings.json" ]; then
  claude() { command claude --settings "$HOME/.braneto/claude-settings.json" "$@"; }
fi
