#!/usr/bin/env python3
"""Stand-in for the browser and the Telegram bot, which are not rebuilt here.

stubs/run links it into the program's working folder as `https:/t.me/example_vpn_bot`, the
path Mono tries when "Открыть Telegram-бота" opens that address. It does what the bot does when
the user presses "Войти в приложение": asks the API stand-in for a fresh one-time code and
shows it where the user of stubs/run sees it.
"""
import json
import os
import sys
import urllib.request

api = os.environ.get("PRIVOTRO_API_URL", "http://127.0.0.1:8787")
request = urllib.request.Request(api + "/bot/login-code", data=b"{}", method="POST",
                                 headers={"Content-Type": "application/json"})
with urllib.request.urlopen(request, timeout=10) as response:
    code = json.load(response)["code"]
print(f"Код для входа: {code}", file=sys.stderr, flush=True)
