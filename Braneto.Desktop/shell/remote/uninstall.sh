#!/bin/sh
# Takes Braneto's shell integration off this host: its line in the login files, and ~/.braneto.
for rc in "$HOME/.bashrc" "$HOME/.bash_profile" "$HOME/.zshrc"; do
  [ -f "$rc" ] && grep -q '\.braneto/braneto\.sh' "$rc" || continue
  grep -v '\.braneto/braneto\.sh' "$rc" > "$rc.braneto" ; cat "$rc.braneto" > "$rc" && rm -f "$rc.braneto"
done
rm -rf "$HOME/.braneto"
printf 'Braneto is off this host.\n'
