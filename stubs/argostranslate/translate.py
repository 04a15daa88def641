"""Stand-in for argostranslate.translate (see __init__.py).

translate() finds the installed package for the language pair the way the real library does, a
folder under ARGOS_PACKAGES_DIR whose metadata.json names from_code and to_code, and raises when
there is none. In place of the neural model it translates word by word with the package's
stand-in-dictionary.json (English word -> Turkish word); unknown words stay as they are.
"""
import json
import os
import re


def _package(from_code, to_code):
    root = os.environ.get("ARGOS_PACKAGES_DIR", "")
    for name in sorted(os.listdir(root)) if os.path.isdir(root) else []:
        metadata = os.path.join(root, name, "metadata.json")
        if os.path.isfile(metadata):
            with open(metadata, encoding="utf-8") as file:
                data = json.load(file)
            if data.get("from_code") == from_code and data.get("to_code") == to_code:
                return os.path.join(root, name)
    raise LookupError("No installed package translates %s to %s" % (from_code, to_code))


def translate(q, from_code, to_code):
    with open(os.path.join(_package(from_code, to_code), "stand-in-dictionary.json"), encoding="utf-8") as file:
        words = json.load(file)
    return re.sub(r"[A-Za-z']+", lambda match: words.get(match.group(0).lower(), match.group(0)), q)
